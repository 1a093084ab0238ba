/*
 * Keeps the list of promocodes entered for an order and checks codes through the promocode client.
 * The list lives in the order's external data under one key, as an indented JSON array of strings
 * written as public with the injected credentials. GetPromocodes reads it back into a fresh list,
 * and AddPromocode and SetPromocodes write the whole list again. GetPromocodeInfo and
 * CheckPromocode each send a search with the phone as the user identifier and read only responses
 * whose status code is not 0.
 */
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Interfaces;
using Clients.SailPlay.Interfaces;
using Plugin.App.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using System;

namespace Plugin.App.Services.SailPlay
{
    public sealed class OrderPromocodeService : IOrderPromocodeService
    {
        private const string _promocodesKey = "promocodes";

        private readonly IExternalDataService _externalDataService;
        private readonly IPromocodeClient _promocodeClient;

        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        public OrderPromocodeService(IExternalDataService externalDataService,
            IPromocodeClient promocodeClient,
            ICredentials credentials,
            ILogger logger)
        {
            _externalDataService = externalDataService;
            _promocodeClient = promocodeClient;

            _credentials = credentials;
            _logger = logger;
        }

        /// <summary>
        /// Returns the most recently added code, or an empty string when the order has none, so
        /// callers never get null.
        /// </summary>
        public string GetLastPromocode(IOrder order)
        {
            var promocodes = GetPromocodes(order);
            return promocodes != null ? promocodes.LastOrDefault() ?? string.Empty : string.Empty;
        }

        public void AddPromocode(IOrder order, string promocode)
        {
            // Codes are stored upper-cased so the duplicate check below ignores case: adding
            // "abc1" after "ABC1" stores nothing new.
            promocode = promocode.ToUpper();
            var promocodes = GetPromocodes(order);

            if (!promocodes.Contains(promocode))
            {
                promocodes.Add(promocode);
                // The whole list is written back and replaces the stored value. Nothing is written
                // when the code was already present, but the message below is still logged.
                _externalDataService.SetOrderExternalData(_promocodesKey, promocodes.ToJson(Formatting.Indented), order, new ExternalDataCacheOptions
                {
                    IsPublic = true,
                    Credentials = _credentials
                });
            }

            _logger.Information("В заказ {Num}:{Id} был добавлен промокод {Promo}", order.Number, order.Id, promocode);
        }

        /// <summary>
        /// Builds a new list on each call, which is empty when nothing or only whitespace is
        /// stored, so edits to the result are not saved until SetPromocodes is called.
        /// </summary>
        public List<string> GetPromocodes(IOrder order)
        {
            var promocodes = new List<string>();
            var data = _externalDataService.TryGetOrderExternalData(_promocodesKey, order);
            if (!string.IsNullOrWhiteSpace(data))
            {
                promocodes.AddRange(data.GetObjectFromJson<List<string>>());
            }

            return promocodes;
        }

        /// <summary>
        /// Overwrites the stored list exactly as given, with no upper-casing and no duplicate
        /// removal.
        /// </summary>
        public void SetPromocodes(IOrder order, List<string> promocodes)
        {
            _externalDataService.SetOrderExternalData(_promocodesKey, promocodes.ToJson(Formatting.Indented), order, new ExternalDataCacheOptions
            {
                IsPublic = true,
                Credentials = _credentials
            });
        }

        public Promocode GetPromocodeInfo(string promocode, string phone = null)
        {
            var promocodeResponce = _promocodeClient.SearchPromocode(promocode, new KeyValuePair<UserIdParam, object>(UserIdParam.UserPhone, phone));
            if (promocodeResponce != null && promocodeResponce.StatusCode != 0)
            {
                // Matches on the number upper-cased and trimmed on both sides, and returns null
                // when the payload, its list or a match is absent.
                return promocodeResponce.Data?.Promocodes?.FirstOrDefault(x => string.Equals(x.Number.ToUpper().Trim(), promocode.ToUpper().Trim()));
            }
            return null;
        }

        public PromocodeStatus CheckPromocode(string promocode, string phone = null)
        {
            var promocodeResponce = _promocodeClient.SearchPromocode(promocode, new KeyValuePair<UserIdParam, object>(UserIdParam.UserPhone, phone));
            if (promocodeResponce != null && promocodeResponce.StatusCode != 0)
            {
                var content = promocodeResponce.Data;
                // A missing payload, or a payload status other than 0, counts as not found, the
                // same result as an absent or zero-status response below.
                if (content is null || content.Status != 0)
                {
                    _logger.Information("Промокод {Promo} не был найден", promocode);
                    return PromocodeStatus.NotFound;
                }

                // Unlike GetPromocodeInfo, this compares ignoring case but without trimming, so a
                // number that differs only by surrounding spaces is reported as not found.
                var data = content.Promocodes.FirstOrDefault(item => item.Number.Equals(promocode, StringComparison.OrdinalIgnoreCase));
                if (data is null)
                {
                    _logger.Information("Промокод {Promo} не был найден", promocode);
                    return PromocodeStatus.NotFound;
                }

                // A found code is Ok only when the service marks it as applicable; otherwise it is
                // NotAvailable.
                if (data.CanBeApplied)
                {
                    _logger.Information("Промокод {Promo} найден и доступен для применения", promocode);
                    return PromocodeStatus.Ok;
                }

                _logger.Information("Промокод {Promo} не доступен для применения", promocode);
                return PromocodeStatus.NotAvailable;
            }

            _logger.Information("Промокод {Promo} не был найден", promocode);
            return PromocodeStatus.NotFound;
        }
    }
}
