/*
 * Handles two service dishes that can appear in delivery orders, matched by trimmed,
 * case-insensitive name. One is a promocode dish whose comment carries the code; the other is a
 * points write-off dish. TryApplyLoyaltyToDelivery registers the promocode, requests the maximum
 * write-off for an attached guest and refreshes loyalty payments. It then writes an order
 * external-data marker per dish, so each dish is processed once. DeleteProductFromOrder removes
 * the named dishes in a single edit session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Служебные блюда заказов доставки: промокод (в комментарии блюда) и списание баллов
    /// </summary>
    public sealed class DeliveryOrderCheckinService : IDeliveryOrderCheckinService
    {
        /// <summary>
        /// Kept so the loyalty and SailPlay user services below can be resolved on each use instead
        /// of at construction.
        /// </summary>
        private readonly ILifetimeScope _scope;
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IOrderUserService _orderUserService;
        private readonly ICredentials _credentials;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;

        public DeliveryOrderCheckinService(ILifetimeScope lifetimeScope)
        {
            _operationService = lifetimeScope.Resolve<IOperationService>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _promocodeService = lifetimeScope.Resolve<IOrderPromocodeService>();
            _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
            _credentials = lifetimeScope.Resolve<ICredentials>();
            _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
            _logger = lifetimeScope.Resolve<ILogger>();
            _scope = lifetimeScope;
        }

        /// <summary>
        /// Resolved from the scope on every access, not cached.
        /// </summary>
        private ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

        private ISailPlayUserService SailPlayUserService => _scope.Resolve<ISailPlayUserService>();

        /// <inheritdoc />
        public string WriteOffProductRemovalStatusKey => "WriteOffProductRemoved";

        /// <inheritdoc />
        public string PromocodeProductRemovalStatusKey => "PromocodeProductRemoved";

        /// <inheritdoc />
        public string WriteOffProductName => "Списание баллов SailPlay";

        /// <inheritdoc />
        public string PromocodeProductName => "Промокод SailPlay";

        /// <summary>
        /// Применяет промокод и списание баллов по служебным блюдам и помечает блюда к удалению (их удаляет DeliveryCheckInWorker)
        /// </summary>
        public void TryApplyLoyaltyToDelivery(IDeliveryOrder order)
        {
            try
            {
                var config = _configurationService.Get();

                // Nothing is done when the plugin is disabled, the status is Closed or later in
                // the enum, or the configuration does not select the order.
                if (config.PluginDisabled || order.Status >= OrderStatus.Closed || !order.IsUseOrder(config))
                {
                    return;
                }

                // A dish counts only while its marker is empty. Once the marker is written, the
                // same dish is not processed again on later calls.
                var hasPromocode = IsNew(PromocodeProductRemovalStatusKey, order) && FindProducts(order, PromocodeProductName).Any();
                var hasWriteOff = IsNew(WriteOffProductRemovalStatusKey, order) && HasWriteoffProduct(order);

                if (!hasPromocode && !hasWriteOff)
                {
                    return;
                }

                if (hasPromocode)
                {
                    GetPromocodeFromProduct(order);
                }

                // Points are written off only when the order has a client and that guest is
                // confirmed or auto-registered in SailPlay. The maximum allowed points are then
                // added as provisional points.
                if (hasWriteOff
                    && _orderUserService.GetOrderClient(order) is not null
                    && SailPlayUserService.EnsureGuestCreated(order, RegistrationType.Auto, _operationService))
                {
                    var points = LoyaltyService.GetPointsMax(order);
                    _logger.Information("Для заказа доставки {Num}:{Id} запрошено списание {Points} баллов", order.Number, order.Id, points);
                    LoyaltyService.AddProvisionalPoints(points, order);
                }

                // Runs whenever either dish was found, so loyalty payments follow the promocode or
                // points just applied.
                LoyaltyService.AddOrUpdatePayments(order, _operationService);

                if (hasPromocode)
                {
                    // Writes "False" as the marker; any non-empty value makes IsNew false. Markers
                    // are set only after the steps above, so an earlier exception leaves them
                    // empty and a later call tries again.
                    _externalDataService.SetOrderExternalData(PromocodeProductRemovalStatusKey, false.ToString(), order);
                }

                if (hasWriteOff)
                {
                    _externalDataService.SetOrderExternalData(WriteOffProductRemovalStatusKey, false.ToString(), order);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the caller continues.
                _logger.WithoutSentry().Error(e, "Не удалось применить лояльность к заказу доставки {Num}:{Id}: {ErMsg}", order.Number, order.Id, e.Message);
            }
        }

        /// <inheritdoc />
        public void DeleteProductFromOrder(string productName, IDeliveryOrder order)
        {
            // Prefers the current state of the order fetched by id, falling back to the passed
            // object.
            var actualOrder = _operationService.TryGetOrderById(order.Id) ?? order;
            var items = FindProducts(actualOrder, productName).ToList();

            if (!items.Any())
            {
                return;
            }

            // All matching dishes are deleted in one edit session and submitted once with the
            // plugin credentials.
            var editor = _operationService.CreateEditSession();
            items.ForEach(item => editor.DeleteOrderItem(item, actualOrder));
            _operationService.SubmitChanges(editor, _credentials);

            _logger.Information("Из заказа доставки {Num}:{Id} удалено служебное блюдо {Name} ({Count})", order.Number, order.Id, productName, items.Count);
        }

        /// <inheritdoc />
        public string GetPromocodeFromProduct(IDeliveryOrder order)
        {
            // Takes the first non-blank trimmed comment among promocode dishes and upper-cases it.
            // For example, comments null and " abc12 " give "ABC12". Returns null when there is
            // none.
            var promocode = FindProducts(order, PromocodeProductName)
                .Select(item => item.Comment?.Trim())
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))?
                .ToUpper();

            // The code is added only when the order does not already hold it, so repeated calls do
            // not duplicate it; it is returned either way.
            if (promocode is not null && !_promocodeService.GetPromocodes(order).Contains(promocode))
            {
                _promocodeService.AddPromocode(order, promocode);
            }

            return promocode;
        }

        /// <inheritdoc />
        public bool HasWriteoffProduct(IDeliveryOrder order)
        {
            return FindProducts(order, WriteOffProductName).Any();
        }

        private bool IsNew(string removalStatusKey, IOrder order)
        {
            // True when the marker is missing or empty, meaning the dish has not been handled yet.
            return string.IsNullOrEmpty(_externalDataService.TryGetOrderExternalData(removalStatusKey, order));
        }

        private static IEnumerable<IOrderProductItem> FindProducts(IOrder order, string productName)
        {
            // An order with no items yields an empty sequence rather than null.
            return order.Items?
                       .OfType<IOrderProductItem>()
                       .Where(item => string.Equals(item.Product?.Name?.Trim(), productName, StringComparison.OrdinalIgnoreCase))
                   ?? Enumerable.Empty<IOrderProductItem>();
        }
    }
}
