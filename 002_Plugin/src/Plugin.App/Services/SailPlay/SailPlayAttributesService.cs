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
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    /// <summary>
    /// Атрибуты чека SailPlay по заказу iiko
    /// </summary>
    public sealed class SailPlayAttributesService : ISailPlayAttributesService
    {
        private const string CashPaymentMethod = "cash";
        private const string ElectronicPaymentMethod = "electronic_payment";
        private const string DeliveryType = "delivery";
        private const string HallType = "during";

        private readonly ILogger _logger;
        private readonly IExternalDataService _externalDataService;
        private readonly ILifetimeScope _scope;

        private IOperationService OperationService => _scope.Resolve<IOperationService>();
        private IOrderDiscountService DiscountService => _scope.Resolve<IOrderDiscountService>();
        private IOrderPaymentService PaymentService => _scope.Resolve<IOrderPaymentService>();

        public SailPlayAttributesService(ILifetimeScope lifetimeScope)
        {
            _logger = lifetimeScope.Resolve<ILogger>();
            _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
            _scope = lifetimeScope;
        }

        /// <inheritdoc />
        public OrderAttributes GetClosedOrderAttributes(IOrder order)
        {
            var attributes = GetOrderAttributes(order);
            attributes.OrderStatus = GetStatus(OrderStatus.Closed);
            attributes.CloseDateTime ??= DateTime.Now;

            return attributes;
        }

        /// <inheritdoc />
        public OrderAttributes GetOrderAttributes(IOrder order, decimal? requestedPointsAmount = null)
        {
            order = OperationService.TryGetOrderById(order.Id) ?? order;
            var orders = new[] { order };
            var restaurant = OperationService.GetHostRestaurant();
            var terminal = OperationService.GetHostTerminal();

            var attributes = new OrderAttributes
            {
                PaymentMethod = GetPaymentMethod(orders),
                PaymentType = GetPaymentType(orders),
                DeliveryType = order is IDeliveryOrder ? DeliveryType : HallType,
                OpenDateTime = order.OpenTime,
                CloseDateTime = order.CloseTime,
                CashierId = order.Cashier?.Id ?? order.Waiter?.Id,
                CashierName = order.Cashier?.Name ?? order.Waiter?.Name,
                WaiterId = order.Waiter?.Id,
                WaiterName = order.Waiter?.Name,
                Source = (order as IDeliveryOrder)?.OriginName,
                CheckInByHand = order.GetCheckInByHand(_externalDataService),
                PluginVersion = GeneralConstantsService.Version,
                OrderStatus = GetStatus(order.Status),
                RestaurantName = restaurant?.Name,
                TerminalGroupName = terminal?.GroupName,
                TerminalName = terminal?.Name,
                Timeout = order.GetTimeoutAttribute(_externalDataService),
                ExpectedDiscountMissing = order.GetExceptedDiscountMissingAttribute(DiscountService, _externalDataService),
                ReadyToYA = ReadyToYaPayHelper.GetReadyToYaPay(order, _externalDataService)
            };

            SetDiscounts(attributes, orders, requestedPointsAmount);

            return attributes;
        }

        /// <inheritdoc />
        public OrderAttributes GetSplitOrderAttributes(ICollection<IOrder> orders, SailPlayOrder sailPlayOrder)
        {
            var childOrders = (orders ?? new List<IOrder>())
                .Where(order => order != null)
                .Select(order => OperationService.TryGetOrderById(order.Id) ?? order)
                .OrderBy(order => order.Number)
                .ToList();

            if (!childOrders.Any())
            {
                _logger.Warning("Разделённый заказ {Number} без дочерних заказов", sailPlayOrder?.Number);

                return new OrderAttributes
                {
                    OpenDateTime = DateTime.Now,
                    PluginVersion = GeneralConstantsService.Version,
                    IsOrderSplit = true
                };
            }

            var attributes = GetOrderAttributes(childOrders.First());
            attributes.IsOrderSplit = true;
            attributes.ChildOrders = string.Join(",", childOrders.Select(order => order.Id.GetOrderNum(order.Number)));
            attributes.PaymentMethod = GetPaymentMethod(childOrders);
            attributes.PaymentType = GetPaymentType(childOrders);
            attributes.OpenDateTime = childOrders.Min(order => order.OpenTime);
            attributes.CloseDateTime = childOrders.All(order => order.CloseTime.HasValue) ? childOrders.Max(order => order.CloseTime) : null;

            if (childOrders.All(order => order.Status == OrderStatus.Closed))
            {
                attributes.OrderStatus = GetStatus(OrderStatus.Closed);
            }

            attributes.CheckInByHand = AnyTrue(childOrders.Select(order => order.GetCheckInByHand(_externalDataService)));
            attributes.Timeout = AnyTrue(childOrders.Select(order => order.GetTimeoutAttribute(_externalDataService)));
            attributes.ExpectedDiscountMissing = AnyTrue(childOrders.Select(order =>
                order.GetExceptedDiscountMissingAttribute(DiscountService, _externalDataService)));
            attributes.ReadyToYA = childOrders.Select(order => ReadyToYaPayHelper.GetReadyToYaPay(order, _externalDataService))
                .FirstOrDefault(value => !string.IsNullOrEmpty(value));

            SetDiscounts(attributes, childOrders, sailPlayOrder?.DiscountPoints);

            return attributes;
        }

        /// <summary>
        /// Списание баллами и скидка SailPlay. Пока баллы не оплачены, берётся запрошенное списание
        /// </summary>
        private void SetDiscounts(OrderAttributes attributes, ICollection<IOrder> orders, decimal? requestedPointsAmount)
        {
            var paidPoints = orders.Sum(order => PaymentService.GetPointsCount(order));
            var points = paidPoints > 0 ? paidPoints : requestedPointsAmount ?? 0;
            var discount = orders.Sum(order => DiscountService.GetOrderDiscount(order));

            attributes.WriteOff = points > 0;
            attributes.NotDiscount = points <= 0 && discount <= 0;
            attributes.ExternalDiscount = discount;
            attributes.ExternalDiscountPayment = points;
        }

        private string GetPaymentMethod(ICollection<IOrder> orders)
        {
            var payments = GetPayments(orders);

            if (!payments.Any())
            {
                return null;
            }

            return payments.Any(payment => payment.Type.Kind == PaymentTypeKind.Cash) ? CashPaymentMethod : ElectronicPaymentMethod;
        }

        private string GetPaymentType(ICollection<IOrder> orders)
        {
            var names = GetPayments(orders).Select(payment => payment.Type.Name).Distinct().ToList();

            return names.Any() ? string.Join(", ", names) : null;
        }

        /// <summary>
        /// Оплаты гостя, без бонусов и скидки SailPlay
        /// </summary>
        private List<IPaymentItem> GetPayments(ICollection<IOrder> orders)
        {
            var pointsTypeId = PaymentService.GetPointPaymentType()?.Id;
            var discountTypeId = PaymentService.GetDiscountPaymentType()?.Id;

            return orders.SelectMany(order => order.Payments ?? new List<IPaymentItem>())
                .Where(payment => payment.Type != null && payment.Type.Id != pointsTypeId && payment.Type.Id != discountTypeId)
                .ToList();
        }

        private static string GetStatus(OrderStatus status) => status.ToString().ToLowerInvariant();

        private static bool? AnyTrue(IEnumerable<bool?> values)
        {
            var list = values.ToList();

            return list.Any(value => value == true) ? true : list.Any(value => value.HasValue) ? false : (bool?)null;
        }
    }
}
