/*
 * Sends closed orders to SailPlay when order change notifications arrive; the subscription is made
 * in the constructor and released by Dispose. Each notification first tries the changed order,
 * then retries orders whose earlier send failed, fetching them again by id. TrySend skips open,
 * unused and already sent orders and keeps one order from being sent twice at once. Send reads the
 * SailPlay result and either marks the order sent, queues it for retry, or only logs a rejection.
 * Both id sets are touched only under the lock on _sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Отправка закрытых заказов в SailPlay для начисления баллов
    /// </summary>
    public sealed class SailPlayOrderSenderService : IDisposable
    {
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOrderSplitService _orderSplitService;
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ILogger _logger;
        private readonly IDisposable _subscription;

        // Заказы в отправке и заказы, которые SailPlay не принял из-за недоступности (повтор при следующем изменении заказов)
        private readonly HashSet<Guid> _sending = new HashSet<Guid>();
        /// <summary>
        /// Filled by MarkFailed; the next notification drains the whole set, so one event retries
        /// every failed order once.
        /// </summary>
        private readonly HashSet<Guid> _failed = new HashSet<Guid>();

        public SailPlayOrderSenderService(
            INotificationService notificationService,
            IOperationService operationService,
            ILoyaltySailPlayService loyaltySailPlayService,
            IOrderSplitService orderSplitService,
            IExternalDataService externalDataService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ILogger logger)
        {
            _operationService = operationService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _orderSplitService = orderSplitService;
            _externalDataService = externalDataService;
            _configurationService = configurationService;
            _logger = logger;

            _subscription = notificationService.OrderChanged.Subscribe(OnOrderChanged);
        }

        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            if (args?.Entity == null || _configurationService.Get().PluginDisabled)
            {
                return;
            }

            List<Guid> failed;
            lock (_sending)
            {
                // The changed order is excluded because it is sent just below anyway. The set is
                // cleared before sending, so orders that fail again are re-added by MarkFailed,
                // and ids that TryGetOrderById no longer resolves are dropped for good.
                failed = _failed.Where(id => id != args.Entity.Id).ToList();
                _failed.Clear();
            }

            TrySend(args.Entity);

            foreach (var order in failed.Select(_operationService.TryGetOrderById).Where(order => order != null))
            {
                TrySend(order);
            }
        }

        private void TrySend(IOrder order)
        {
            try
            {
                if (order.Status != OrderStatus.Closed || !order.IsUseOrder(_configurationService.Get()))
                {
                    return;
                }

                var isSplitOrder = order.GetParentId(_externalDataService) != null;

                // Дочерний заказ IsSent всегда; для него отправка решается по ShouldSendSplitOrder
                if (isSplitOrder ? !order.ShouldSendSplitOrder(_externalDataService) : order.IsSent(_externalDataService, _logger))
                {
                    return;
                }

                // Add returns false while another thread is already sending this id, so concurrent
                // notifications send the order only once. The finally block removes the id even
                // when Send throws.
                lock (_sending)
                {
                    if (!_sending.Add(order.Id))
                    {
                        return;
                    }
                }

                try
                {
                    Send(order, isSplitOrder);
                }
                finally
                {
                    lock (_sending)
                    {
                        _sending.Remove(order.Id);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the checks or from Send queues the order for retry on the
                // next notification.
                _logger.Error(e, "Не удалось отправить заказ {Num}:{Id} в SailPlay: {ErMsg}", order.Number, order.Id, e.Message);
                MarkFailed(order);
            }
        }

        private void Send(IOrder order, bool isSplitOrder)
        {
            _logger.Information("Отправка закрытого заказа {Num}:{Id} в SailPlay, разделённый: {Split}", order.Number, order.Id, isSplitOrder);

            // Разделённый заказ отправляется один раз, когда закрыты все дочерние заказы (иначе SendOrder вернёт null)
            var result = _loyaltySailPlayService.SendOrder(order);

            if (result == null)
            {
                // Example: if the child id list that GetSailPlayOrder returns for this order holds
                // one closed and one open order, All is false. The null result is then expected
                // and the order is not queued. A missing child counts as not closed. A missing
                // list becomes empty, All on it is true, and the order is queued.
                if (!isSplitOrder || (_orderSplitService.GetSailPlayOrder(order)?.ChildOrderIds ?? new List<Guid>())
                        .Select(_operationService.TryGetOrderById).All(child => child?.Status == OrderStatus.Closed))
                {
                    _logger.WithoutSentry().Warning("Заказ {Num}:{Id} не отправлен в SailPlay, отправка будет повторена", order.Number, order.Id);
                    MarkFailed(order);
                }

                return;
            }

            // PurchaseAlreadyExist is treated like success, so a purchase that SailPlay already
            // holds is marked sent instead of being retried.
            if (result.Status == ResponceStatus.Ok || result.StatusCode == ResponceStatusCode.PurchaseAlreadyExist)
            {
                _logger.Information("Заказ {Num}:{Id} {Result} в SailPlay", order.Number, order.Id,
                    result.Status == ResponceStatus.Ok ? "отправлен" : "уже был отправлен");
                order.MarkAsSentWithSplit(_externalDataService, _logger, _orderSplitService, _operationService, isSplitOrder);
                return;
            }

            // A rejected order is neither marked sent nor added to _failed, so only a later change
            // event for this same order reaches TrySend for it again.
            _logger.WithoutSentry().Warning("SailPlay отклонил заказ {Num}:{Id}: {Code} {Message}", order.Number, order.Id, result.StatusCode, result.Message);
        }

        private void MarkFailed(IOrder order)
        {
            lock (_sending)
            {
                _failed.Add(order.Id);
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}
