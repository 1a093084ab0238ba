/*
 * Applies loyalty to open delivery orders, then removes the products named by PromocodeProductName
 * and WriteOffProductName from them, tracking each removal in the order's external data. Each run
 * reads the configuration afresh and does nothing when the plugin is disabled or both
 * delivery-sending rules are off. The first pass calls TryApplyLoyaltyToDelivery on every open
 * delivery order. The second pass fetches the orders again and handles only those where at least
 * one removal status is still stored as "False". For each such order, the promocode is read from
 * the product first, then each pending product is deleted and its status set to "True".
 */
using Awesome.Worker.Base;
using Plugin.App.Extensions.SailPlay;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Serilog;
using System;
using System.Linq;
using Autofac;
using Clients.SailPlay.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Services;
using Resto.Front.Api.Exceptions;
using Plugin.App.Interfaces;
using Plugin.App.Enums;
using Clients.SailPlay.Enums;
using Resto.Front.Api;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Workers
{
    /// <summary>
    /// Воркер удаления служебных блюд из заказов доставки
    /// </summary>
    [Precreation]
    public class DeliveryCheckInWorker : BaseWorker, IWorker
    {
        private readonly IDeliveryOrderCheckinService _deliveryOrderCheckinService;
        private readonly IExternalDataService _externalDataService;
        private readonly Resto.Front.Api.IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// DeliveryCheckInWorker
        /// </summary>
        public DeliveryCheckInWorker(RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IDeliveryOrderCheckinService deliveryOrderCheckinService, IExternalDataService externalDataService,
            Resto.Front.Api.IOperationService operationService, ILogger logger)
            : base("TagsWorker", 10.Seconds(), logger)
        {
            _configurationService = configurationService;
            _deliveryOrderCheckinService = deliveryOrderCheckinService;
            _externalDataService = externalDataService;
            _operationService = operationService;

            Start();
        }

        /// <inheritdoc/>
        public override void Elapsed()
        {
            // Config is fetched on every run instead of being cached, so changes apply at the next
            // run.
            var config = _configurationService.Get();
            if (config.PluginDisabled)
                return;
            if (!config.OrderHandlingRule.SendingDeliveryOrders &&
                !config.OrderHandlingRule.SendingDeliveryWithoutSource) return;

            foreach (var order in _operationService.GetDeliveryOrders(false).Where(o => o.Status < OrderStatus.Closed))
                _deliveryOrderCheckinService.TryApplyLoyaltyToDelivery(order);

            // The status comparison is against false.ToString(), the string "False"; an order
            // whose status value is anything else, "True" included, does not enter this list.
            var orders= _operationService.GetDeliveryOrders(false)
                // Только незакрытые заказы
                .Where(o => o.Status < OrderStatus.Closed)
                //Только те заказы, из которых ещё не удалены служебные блюда
                .Where(o=> 
                    _externalDataService.TryGetOrderExternalData(_deliveryOrderCheckinService.PromocodeProductRemovalStatusKey, o)==false.ToString()
                    ||
                    _externalDataService.TryGetOrderExternalData(_deliveryOrderCheckinService.WriteOffProductRemovalStatusKey, o)==false.ToString())
                .ToList();
            foreach (IDeliveryOrder order in orders)
            {
                // Called before either deletion, while the products are still in the order.
                _deliveryOrderCheckinService.GetPromocodeFromProduct(order);
                if (_externalDataService.TryGetOrderExternalData(_deliveryOrderCheckinService.PromocodeProductRemovalStatusKey, order) ==
                    false.ToString())
                {
                    try
                    {
                        _deliveryOrderCheckinService
                            .DeleteProductFromOrder(_deliveryOrderCheckinService.PromocodeProductName, order);
                        // The status becomes "True" only after DeleteProductFromOrder returns; if
                        // it throws, the status stays "False" and the removal is tried again on a
                        // later run.
                        _externalDataService.SetOrderExternalData(_deliveryOrderCheckinService.PromocodeProductRemovalStatusKey, true.ToString(), order);

                    }
                    catch (Exception ex)
                    {
                        // Failures are logged with the order number, the order Id and the
                        // exception message only, not the exception object.
                        Logger.WithoutSentry().Error("Не удалось удалить блюдо из заказа доставки {Num}:{Id}: {ErMsg}",
                            order.Number,
                            order.Id,
                            ex.Message);
                    }

                }
                // The write-off removal has its own try, so a failure on the promocode product
                // does not stop it.
                if (_externalDataService.TryGetOrderExternalData(_deliveryOrderCheckinService.WriteOffProductRemovalStatusKey, order) ==
                    false.ToString())
                {
                    try
                    {
                        _deliveryOrderCheckinService
                            .DeleteProductFromOrder(_deliveryOrderCheckinService.WriteOffProductName, order);
                        _externalDataService.SetOrderExternalData(_deliveryOrderCheckinService.WriteOffProductRemovalStatusKey, true.ToString(), order);

                    }
                    catch (Exception ex)
                    {
                        Logger.WithoutSentry().Error("Не удалось удалить блюдо из заказа доставки {Num}:{Id}: {ErMsg}",
                            order.Number,
                            order.Id,
                            ex.Message);
                    }

                }


            }
        }
    }
}
