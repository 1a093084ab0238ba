/*
 * Computes the attributes of one SailPlay receipt, either from a single iiko order or from all the
 * child orders of a split order. The three public entry points all go through GetAttributes. It
 * reloads the orders, then aggregates guest payments, paid or requested points, discounts and
 * per-order flags. The closed variant then forces the status and the close time. The split variant
 * sorts the orders by number before aggregation and marks the receipt as split with the list of
 * child numbers. Dependent services are resolved from the lifetime scope on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Атрибуты чека SailPlay по заказу iiko
    /// </summary>
    public sealed class SailPlayAttributesService : ISailPlayAttributesService
    {
        private readonly IExternalDataService _externalDataService;
        private readonly ILifetimeScope _scope;

        private IOperationService OperationService => _scope.Resolve<IOperationService>();
        private IOrderDiscountService DiscountService => _scope.Resolve<IOrderDiscountService>();
        private IOrderPaymentService PaymentService => _scope.Resolve<IOrderPaymentService>();

        public SailPlayAttributesService(ILifetimeScope lifetimeScope)
        {
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _scope = lifetimeScope;
        }

        public OrderAttributes GetClosedOrderAttributes(IOrder order)
        {
            var attributes = GetOrderAttributes(order);
            // The status becomes "closed" regardless of what the orders report.
            attributes.OrderStatus = GetStatus(OrderStatus.Closed);
            // Keeps the latest close time when every order had one; otherwise the current local
            // time is used.
            attributes.CloseDateTime ??= DateTime.Now;

            return attributes;
        }

        public OrderAttributes GetOrderAttributes(IOrder order, decimal? requestedPointsAmount = null)
        {
            return GetAttributes(new List<IOrder> { order }, requestedPointsAmount);
        }

        public OrderAttributes GetSplitOrderAttributes(ICollection<IOrder> orders, SailPlayOrder sailPlayOrder)
        {
            // Nulls are removed and the list is sorted by number, so the lowest-numbered child
            // becomes "first" in GetAttributes. That order decides cashier, waiter, delivery type
            // and source. The requested points come from the assembled SailPlay order.
            var attributes = GetAttributes(orders?.Where(order => order != null).OrderBy(order => order.Number).ToList() ?? new List<IOrder>(),
                sailPlayOrder?.DiscountPoints);
            attributes.IsOrderSplit = true;
            // Child numbers are joined with commas in the collection's own order, not the sorted
            // one, each built by GetOrderNum from id and number.
            attributes.ChildOrders = string.Join(",", orders?.Where(order => order != null).Select(order => order.Id.GetOrderNum(order.Number)) ?? new string[0]);

            return attributes;
        }

        /// <summary>
        /// Атрибуты одного чека SailPlay по заказам iiko (один заказ или дочерние заказы разделённого)
        /// </summary>
        private OrderAttributes GetAttributes(List<IOrder> orders, decimal? requestedPointsAmount)
        {
            // Each order is replaced by its current state when it can be found, keeping list
            // positions, so "first" stays the same order.
            orders = orders.Select(order => OperationService.TryGetOrderById(order.Id) ?? order).ToList();
            var first = orders.FirstOrDefault();
            var restaurant = OperationService.GetHostRestaurant();
            var terminal = OperationService.GetHostTerminal();

            // Оплаты гостя, без бонусов и скидки SailPlay
            var excludedTypes = new[] { PaymentService.GetPointPaymentType()?.Id, PaymentService.GetDiscountPaymentType()?.Id };
            // Payments without a type are dropped. So are payments whose type id matches the
            // SailPlay points or SailPlay discount payment type, leaving only what the guest paid.
            var payments = orders.SelectMany(order => order.Payments ?? new List<IPaymentItem>())
                .Where(payment => payment.Type != null && !excludedTypes.Contains(payment.Type.Id))
                .ToList();

            // Пока баллы не оплачены, берётся запрошенное списание
            var paidPoints = orders.Sum(order => PaymentService.GetPointsCount(order));
            // Points actually paid are summed over all orders and take priority. Only when that
            // sum is 0 does the requested amount apply, and then 0. For example, paid 0 with 150
            // requested gives 150, while paid 100 gives 100 whatever was requested.
            var points = paidPoints > 0 ? paidPoints : requestedPointsAmount ?? 0;
            var discount = orders.Sum(order => DiscountService.GetOrderDiscount(order));

            // PaymentMethod is null with no guest payments, "cash" if any of them is cash (card
            // plus cash gives "cash"), and otherwise "electronic_payment". CloseDateTime is set
            // only when every order has closed. Status is "closed" only when all orders are
            // closed, otherwise the first order's status. NotDiscount holds only when neither
            // points nor discount are positive. With an empty list, OpenDateTime is the current
            // time and the status is "new".
            return new OrderAttributes
            {
                PaymentMethod = !payments.Any() ? null : payments.Any(payment => payment.Type.Kind == PaymentTypeKind.Cash) ? "cash" : "electronic_payment",
                PaymentType = payments.Any() ? string.Join(", ", payments.Select(payment => payment.Type.Name).Distinct()) : null,
                DeliveryType = first is IDeliveryOrder ? "delivery" : "during",
                OpenDateTime = orders.Any() ? orders.Min(order => order.OpenTime) : DateTime.Now,
                CloseDateTime = orders.Any() && orders.All(order => order.CloseTime.HasValue) ? orders.Max(order => order.CloseTime) : null,
                CashierId = first?.Cashier?.Id ?? first?.Waiter?.Id,
                CashierName = first?.Cashier?.Name ?? first?.Waiter?.Name,
                WaiterId = first?.Waiter?.Id,
                WaiterName = first?.Waiter?.Name,
                Source = (first as IDeliveryOrder)?.OriginName,
                WriteOff = points > 0,
                CheckInByHand = AnyTrue(orders.Select(order => order.GetCheckInByHand(_externalDataService))),
                NotDiscount = points <= 0 && discount <= 0,
                ExternalDiscount = discount,
                ExternalDiscountPayment = points,
                PluginVersion = GeneralConstantsService.Version,
                OrderStatus = orders.Any() && orders.All(order => order.Status == OrderStatus.Closed) ? GetStatus(OrderStatus.Closed) : GetStatus(first?.Status ?? OrderStatus.New),
                RestaurantName = restaurant?.Name,
                TerminalGroupName = terminal?.GroupName,
                TerminalName = terminal?.Name,
                Timeout = AnyTrue(orders.Select(order => order.GetTimeoutAttribute(_externalDataService))),
                ExpectedDiscountMissing = AnyTrue(orders.Select(order => order.GetExceptedDiscountMissingAttribute(DiscountService, _externalDataService))),
                ReadyToYA = orders.Select(order => ReadyToYaPayHelper.GetReadyToYaPay(order, _externalDataService)).FirstOrDefault(value => !string.IsNullOrEmpty(value))
            };
        }

        /// <summary>
        /// Sends the enum name in lower case, for example Closed becomes "closed".
        /// </summary>
        private static string GetStatus(OrderStatus status) => status.ToString().ToLowerInvariant();

        /// <summary>
        /// Tri-state "any". It returns true if any value is true, false if some values are set but
        /// none is true, and null if all are null or the list is empty. For example, {null, false}
        /// gives false, {null, null} gives null, and {false, true} gives true.
        /// </summary>
        private static bool? AnyTrue(IEnumerable<bool?> values)
        {
            var list = values.ToList();

            return list.Any(value => value == true) ? true : list.Any(value => value.HasValue) ? false : null;
        }
    }
}
