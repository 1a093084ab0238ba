/*
 * Builds one SailPlay order out of an iiko order that was split before payment, together with all
 * of its child orders. The method reloads the order and collects its sibling orders through the
 * ids kept in external data. It then merges their baskets, guest, number and points write-off into
 * a single SailPlayOrder. Receipt attributes are filled last, because GetSplitOrderAttributes
 * reads the DiscountPoints already stored on that object. When a write-off is requested, it is
 * first written to every child order, so later calls made without it read back the same amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay.Models;
using Plugin.App.Extensions;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Разделённый перед оплатой заказ (дочерние заказы одного родителя) как один заказ SailPlay
    /// </summary>
    public sealed class OrderSplitService : IOrderSplitService
    {
        private readonly ILogger _logger;
        private readonly IExternalDataService _externalDataService;
        private readonly ILifetimeScope _scope;

        /// <summary>
        /// These services are resolved from the lifetime scope on every property access, not once
        /// in the constructor.
        /// </summary>
        private IOperationService OperationService => _scope.Resolve<IOperationService>();
        private IOrderDiscountService DiscountService => _scope.Resolve<IOrderDiscountService>();
        private ISailPlayBasketService BasketService => _scope.Resolve<ISailPlayBasketService>();
        private ISailPlayAttributesService AttributesService => _scope.Resolve<ISailPlayAttributesService>();

        public OrderSplitService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _scope = lifetimeScope;
        }

        public SailPlayOrder GetSailPlayOrder(IOrder order, decimal? requestedPointsAmount = null)
        {
            // Works on the current state of the order as the operation service knows it. It falls
            // back to the passed instance when the lookup by id returns null.
            order = OperationService.TryGetOrderById(order.Id) ?? order;

            // Union puts the order's own id in the list exactly once. For example, children {A, B}
            // seen from A give {A, B}, and from C give {A, B, C}. This full list becomes
            // ChildOrderIds even when some of these orders cannot be loaded.
            var childIds = order.GetChildIds(_externalDataService).Union(new[] { order.Id }).ToList();
            // The already reloaded order is reused for its own id and the others are fetched by
            // id. Ids that return null are dropped, so orders can be shorter than childIds.
            var orders = childIds
                .Select(id => id == order.Id ? order : OperationService.TryGetOrderById(id))
                .Where(item => item != null)
                .ToList();

            // Запрошенное списание хранится в каждом дочернем заказе: любой из них отдаёт одно и то же
            if (requestedPointsAmount.HasValue)
            {
                // Every child gets the same stored amount, so GetParentProvisionalPoints returns
                // it whichever child is asked later.
                foreach (var childOrder in orders)
                {
                    childOrder.SetParentProvisionalPoints(requestedPointsAmount.Value, _externalDataService);
                }
            }

            // An order with no stored parent is treated as its own parent, so an unsplit order
            // yields its own id here.
            var parentId = order.GetParentId(_externalDataService) ?? order.Id;
            // Guest is the first non-empty guest id in the order of childIds. DiscountPoints takes
            // an explicit request first, then the stored provisional amount, then 0. The number
            // uses the stored parent number, or this order's number when none is stored.
            var sailPlayOrder = new SailPlayOrder
            {
                ParentOrderId = parentId,
                CheckInGuest = orders.Select(GetGuestId).FirstOrDefault(id => id != Guid.Empty),
                Number = parentId.GetOrderNum(order.GetParentNumber(_externalDataService) ?? order.Number),
                DiscountPoints = requestedPointsAmount ?? order.GetParentProvisionalPoints(_externalDataService) ?? 0,
                Products = GetProducts(orders),
                ChildOrderIds = childIds
            };

            // Must run after the initializer, since the attributes take their requested points
            // from sailPlayOrder.DiscountPoints.
            sailPlayOrder.Attributes = AttributesService.GetSplitOrderAttributes(orders, sailPlayOrder);

            _logger.Debug("Заказ SailPlay {Number} собран из заказов {@ChildOrders}: позиций {Count}, списание {Points}",
                sailPlayOrder.Number, orders.Select(item => item.Number), sailPlayOrder.Products.Count, sailPlayOrder.DiscountPoints);

            return sailPlayOrder;
        }

        /// <summary>
        /// Корзина всех дочерних заказов; одна и та же позиция в нескольких заказах суммируется
        /// </summary>
        private Dictionary<int, Product> GetProducts(IEnumerable<IOrder> orders)
        {
            // Скидка SailPlay по id элемента заказа: элемент есть только в одном из заказов
            var discount = new Dictionary<Guid, decimal>();

            // Merges per-item SailPlay discounts of all orders into one map. If the same item id
            // appears twice, the later order's value wins.
            foreach (var order in orders)
            {
                // An order without an applied SailPlay discount contributes nothing instead of
                // failing.
                foreach (var item in DiscountService.GetAppliedSailPlayDiscount(order)?.DiscountSumByOrderItemId
                             ?? new Dictionary<Guid, decimal>())
                {
                    discount[item.Key] = item.Value;
                }
            }

            // Items of all orders are flattened into one sequence before GetCart, so the cart is
            // built once over the whole split order, using the current brand and SKU settings.
            return orders.SelectMany(order => order.Items ?? new List<IOrderRootItem>())
                .GetCart(BasketService.GetSendingSettings(), discount);
        }

        /// <summary>
        /// A delivery order takes its client's id, and any other order takes its first customer id.
        /// Guid.Empty means no guest, and CheckInGuest skips that value.
        /// </summary>
        private static Guid GetGuestId(IOrder order)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                return deliveryOrder.Client?.Id ?? Guid.Empty;
            }

            return order.CustomerIds?.FirstOrDefault() ?? Guid.Empty;
        }
    }
}
