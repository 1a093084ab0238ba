/*
 * Keeps a per-order sent flag in order external data and decides whether an order, or a split
 * order and its children, still needs sending. All methods share the key format from GetSentKey.
 * They also share the parent id read through GetParentId, whose presence marks an order as a child
 * of a split. Writers store the text of true with null cache options, and readers parse it back
 * with bool.TryParse. The checking and marking methods catch and log exceptions, while
 * ShouldSendSplitOrder lets them reach the caller.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class OrderSentExtensions
    {
        /// <summary>
        /// Any order with a parent id counts as sent without its own flag being read. Otherwise the
        /// stored flag decides, and missing or unparseable text gives false, as does any exception.
        /// </summary>
        public static bool IsSent(this IOrder order, IExternalDataService externalDataService, ILogger logger)
        {
            try
            {
                var parentId = order.GetParentId(externalDataService);

                if (parentId != null)
                {
                    return true;
                }
                
                if (bool.TryParse(externalDataService.TryGetOrderExternalData(GetSentKey(order.Id), order), out var result))
                {
                    return result;
                }

                return false;
            }
            catch (Exception e)
            {
                logger.Error(e, e.Message);
                
                return false;
            }
        }

        public static void AsSent(this IOrder order, IExternalDataService externalDataService, ILogger logger)
        {
            try
            {
                externalDataService.SetOrderExternalData(GetSentKey(order.Id), true.ToString(), order, null);

                logger.Information("Заказ {Num}:{Order} помечен как отправленный",
                    order.Number,
                    order.Id);
            }
            catch (Exception e)
            {
                // The failure is logged at information level and not rethrown, so the caller
                // cannot tell that the flag was not written.
                logger.Information(
                    "Failed to mark order [{OrderNumber}] as sent, the information will be written to the cache. {ErType}: {ErMsg}",
                    order?.Number,
                    e.GetType().Name,
                    e.Message);
            }
        }

        /// <summary>
        /// With isSplitOrder false this does the same as AsSent. With it true, nothing is written
        /// unless the order has a parent id. In that case the order itself gets the flag, and so
        /// does every order from GetOrders(false, false) whose id appears in the split data's
        /// ChildOrderIds.
        /// </summary>
        public static void MarkAsSentWithSplit(this IOrder order, IExternalDataService externalDataService, ILogger logger, IOrderSplitService orderService, IOperationService operationService, bool isSplitOrder = false)
        {
            try
            {
                if (!isSplitOrder)
                {
                    externalDataService.SetOrderExternalData(GetSentKey(order.Id), true.ToString(), order, null);

                    logger.Information("Заказ {Num}:{Order} помечен как отправленный",
                                       order.Number,
                                       order.Id);
                    return;
                }

                var parentId = order.GetParentId(externalDataService);

                if (parentId != null)
                {
                    externalDataService.SetOrderExternalData(GetSentKey(order.Id), true.ToString(), order, null);
                    var splitData = orderService.GetSailPlayOrder(order, null);
                    var ordersActive = operationService.GetOrders(false, false);
                    // Child ids that do not match any order returned by GetOrders are skipped, so
                    // those children stay unmarked.
                    var childOrders = ordersActive.Where(entity => splitData.ChildOrderIds.Contains(entity.Id)).ToList();

                    foreach (var childOrder in childOrders)
                    {
                        externalDataService.SetOrderExternalData(GetSentKey(childOrder.Id), true.ToString(), childOrder, null);
                        logger.Information("Дочерний заказ {Num}:{Order} помечен как отправленный",
                                           childOrder.Number,
                                           childOrder.Id);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Information(
                    "Failed to mark order [{OrderNumber}] as sent, the information will be written to the cache. {ErType}: {ErMsg}",
                    order?.Number,
                    e.GetType().Name,
                    e.Message);
            }
        }

        /// <summary>
        /// Returns true only for an order with a parent id whose flag is not stored as true. For
        /// example, a child with no flag, or with the text "False", still needs sending. There is
        /// no try/catch here, unlike IsSent.
        /// </summary>
        public static bool ShouldSendSplitOrder(this IOrder entity, IExternalDataService externalDataService)
        {
            var parentId = entity.GetParentId(externalDataService);

            if (parentId == null)
            {
                return false;
            }
            else if (bool.TryParse(externalDataService.TryGetOrderExternalData(GetSentKey(entity.Id), entity), out var result) && result)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The key is "CheckSent-" followed by the Guid in its default hyphenated form. Readers and
        /// writers must build it the same way to see each other's flag.
        /// </summary>
        private static string GetSentKey(Guid orderId)
        {
            return $"CheckSent-{orderId}";
        }
    }
}
