// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Services): per-order values kept in the host's order external data.
using System;
using System.Collections.Concurrent;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// Writes go to the order's external data with the options' credentials (or the plug-in's);
    /// a value the host refused (e.g. the order is closed) is kept in memory and read from there.
    public class ExternalDataService : IExternalDataService
    {
        private readonly ConcurrentDictionary<string, string> _notWritten = new ConcurrentDictionary<string, string>();
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;

        public ExternalDataService(IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger ?? Log.Logger;
        }

        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var credentials = options?.Credentials ?? _credentials;
            var cacheKey = GetCacheKey(key, order);
            try
            {
                if (value == null)
                {
                    if (_operationService.TryGetOrderExternalDataByKey(order, key) != null)
                    {
                        _operationService.DeleteOrderExternalData(key, order, credentials);
                    }
                }
                else
                {
                    _operationService.AddOrderExternalData(key, value, options?.IsPublic ?? false, order, credentials);
                }

                _notWritten.TryRemove(cacheKey, out _);
            }
            catch (Exception ex)
            {
                _notWritten[cacheKey] = value;
                _logger.Warning("Не удалось записать данные {Key} в заказ {Id}, значение сохранено в кэше. {ErType}: {ErMsg}",
                    key, order.Id, ex.GetType().Name, ex.Message);
            }
        }

        public string TryGetOrderExternalData(string key, IOrder order)
        {
            if (order == null)
            {
                return null;
            }

            if (_notWritten.TryGetValue(GetCacheKey(key, order), out var value))
            {
                return value;
            }

            try
            {
                return _operationService.TryGetOrderExternalDataByKey(order, key);
            }
            catch (Exception ex)
            {
                _logger.Warning("Не удалось прочитать данные {Key} заказа {Id}: {ErMsg}", key, order.Id, ex.Message);
                return null;
            }
        }

        private static string GetCacheKey(string key, IOrder order) => $"{order.Id}:{key}";
    }
}
