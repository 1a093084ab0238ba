/*
 * Groups order-level helpers used around the SailPlay integration. The closing and offline flags
 * live in the order's external data and count as set only when the stored text equals "True".
 * ChangeOfflineMode sets the offline flag from the outcome of a SailPlay REST response.
 * GetPointToOrders matches each order's product items and modifiers to SailPlay cart positions by
 * SailPlay id and sums the discount points per order id. IsUseOrder decides from the plugin config
 * whether an order is handled at all, with separate rules for delivery and hall orders.
 */
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Exceptions;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Extensions.SailPlay;
using Clients.SailPlay.Models;
using Resto.Front.Api.Data.Orders.Interface;
using Resto.Front.Api.Data.Menu;
using Server.IikoWaiter.Models;
using Plugin.App.Models.Configs;

namespace Plugin.App.Extensions
{
    public static class OrderExtensions
    {
        private const string OfflineModeKey = "OfflineModeEnabled";
        private const string IsClosingKey = "IsClosing";

        /// <summary>
        /// Only ever writes true; no method in this class clears the flag.
        /// </summary>
        public static void SetAsClosing(this IOrder order, IExternalDataService externalDataService)
        {
            externalDataService.SetOrderExternalData(IsClosingKey, true.ToString(), order);
        }

        public static bool IsClosing(this IOrder order, IExternalDataService externalDataService)
        {
            // Compares with true.ToString(), which is "True"; any other stored text, including
            // "False", reads as not closing.
            if (externalDataService.TryGetOrderExternalData(IsClosingKey, order) == true.ToString())
            {
                return true;
            }

            return false;
        }

        public static bool IsOffline(this IOrder order, IExternalDataService externalDataService)
        {
            if (externalDataService.TryGetOrderExternalData(OfflineModeKey, order) == true.ToString())
            {
                return true;
            }

            return false;
        }

        public static void ChangeOfflineMode<TEntity>(this IOrder order, IExternalDataService externalDataService, RestResponse<TEntity> response, ILogger logger)
        {
            // Only a SailPlayNotAvailableException switches the order to offline; any other
            // result, including other errors, sets it back to online.
            if (response.ErrorException is SailPlayNotAvailableException)
            {
                order.SetOfflineMode(externalDataService, logger);
            }
            else
            {
                order.SetOnlineMode(externalDataService, logger);
            }
        }

        public static void SetOfflineMode(this IOrder order, IExternalDataService externalDataService, ILogger logger)
        {
            externalDataService.SetOrderExternalData(OfflineModeKey, true.ToString(), order);

            // The logger is used null-conditionally, so callers may pass null.
            logger?.Information("Заказ {Num}:{Id} переведён в офлайн режим", order.Number, order.Id);
        }

        public static void SetOnlineMode(this IOrder order, IExternalDataService externalDataService, ILogger logger)
        {
            externalDataService.SetOrderExternalData(OfflineModeKey, false.ToString(), order);

            logger?.Information("Заказ {Num}:{Id} переведён в онлайн режим", order.Number, order.Id);
        }

        /// <summary>
        /// Keyed by order Id, so Dictionary.Add throws ArgumentException if two orders share an Id.
        /// A null cart makes every order score 0.
        /// </summary>
        public static Dictionary<System.Guid, decimal> GetPointToOrders(this List<IOrder> orders, CartData parentCartData)
        {
            var dict = new Dictionary<System.Guid, decimal>();
            foreach (var order in orders)
            {
                dict.Add(order.Id, GetPointsCount(order, parentCartData?.Positions));
            }

            return dict;
        }

        private static decimal GetPointsCount(IOrder order, IReadOnlyList<PurchaseCartPosition> cartItems)
        {
            var discount = 0m;
            
            // Example: a product with 10 points plus a modifier with 5 adds 15, and the result
            // sums this over all root items.
            foreach (var rootItem in order.Items)
            {
                discount += CollectDiscountsForRootItem(rootItem, cartItems);
            }

            return discount;
        }

        private static decimal CollectDiscountsForRootItem(IOrderRootItem item,
            IReadOnlyList<PurchaseCartPosition> positions)
        {
            var discount = 0m;

            // Only product items count; other kinds of root items add 0. Modifiers are looked up
            // with an id derived from the parent product's Id.
            if (item is IOrderProductItem productItem)
            {
                discount += CheckPointsInSailPlayCart(positions, productItem.GetSailPlayId());

                foreach (var modifier in productItem.AssignedModifiers)
                {
                    discount += CheckPointsInSailPlayCart(positions, modifier.GetSailPlayId(productItem.Id));
                }
            }

            return discount;
        }

        private static decimal CheckPointsInSailPlayCart(IReadOnlyList<PurchaseCartPosition> positions, int sailPlayId)
        {
            // The first position whose Num equals the SailPlay id wins. No match, a null list or
            // null points yields 0.
            return positions?.FirstOrDefault(x => x.Num == sailPlayId)?.DiscountPoints ?? 0;
        }

        private static bool CheckSendDeliveryWithSourceOrder(this OrderHandlingRule orderHandlingRule, IDeliveryOrder deliveryOrder)
        {
            // Case-insensitive: an OriginName of "App" matches a configured source "app".
            return orderHandlingRule.SourcesForSendig.Any(item => item.Equals(deliveryOrder.OriginName, System.StringComparison.OrdinalIgnoreCase));
        }

        private static bool CheckSendDeliveryWithoutSourceOrder(this OrderHandlingRule orderHandlingRule, IDeliveryOrder deliveryOrder)
        {
            return orderHandlingRule.SendingDeliveryWithoutSource && string.IsNullOrWhiteSpace(deliveryOrder.OriginName);
        }

        public static bool IsUseOrder(this IOrder order, SailPlayPluginConfig config)
        {
            // Delivery orders first need SendingDeliveryOrders. They then pass if they have no
            // origin and SendingDeliveryWithoutSource is on, or if their origin is listed in
            // SourcesForSendig; an unlisted origin gives false.
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (!config.OrderHandlingRule.SendingDeliveryOrders)
                {
                    return false;
                }

                if (CheckSendDeliveryWithoutSourceOrder(config.OrderHandlingRule, deliveryOrder))
                {
                    return true;
                }

                if (CheckSendDeliveryWithSourceOrder(config.OrderHandlingRule, deliveryOrder))
                {
                    return true;
                }

                return false;
            }

            // An order that is not a delivery order follows the hall setting alone.
            return config.OrderHandlingRule.SendingHallOrders;
        }
    }
}
