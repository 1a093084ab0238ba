/*
 * After a discount and a bonus payment were requested for an order, logs what the order actually
 * holds and warns when it does not match the request. LogAppliedDiscounts re-reads the order and
 * logs its point-payment rows and discount sum at Debug level. It then runs the discount check and
 * the points check.
 */
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using System;
using System.Linq;

namespace Plugin.App.Helpers
{
    public static class LogHelper
    {
        public static void LogAppliedDiscounts(this ILogger logger, IOperationService operationService,
            IOrderDiscountService discountService, IOrderPaymentService paymentService, IOrder order,
            decimal discount, decimal points)
        {
            // Re-fetched by Id, so the checks read the order as the operation service returns it
            // now rather than the instance the caller passed.
            order = operationService.GetOrderById(order.Id);

            var orderDiscount = discountService.GetOrderDiscount(order);
            // Falls back to Guid.Empty when no point payment type is returned; payments are then
            // matched against that id.
            var pointsPaymentId = paymentService.GetPointPaymentType()?.Id ?? Guid.Empty;

            logger.Debug(
                "Order {OrderNum}:{OrderId} | Bonus payments: {@Payment} | Discount sum: {Discount}",
                order.Number,
                order.Id,
                order.Payments.Where(x => x.Type.Id == pointsPaymentId)?.Select(x => $"{x.Type.Name} with sum {x.Sum}"),
                orderDiscount);

            LogWarnDiscount(order, logger, orderDiscount, discount);
            LogWarnPoints(order, logger, pointsPaymentId, "points", points);
        }

        private static void LogWarnDiscount(IOrder order, ILogger logger, decimal orderDiscount, decimal sailPlayDiscount)
        {
            // Checks run only when SailPlay asked for a positive discount. Example: requested 100
            // with 0 on the order gives the first warning, 80 gives the second, and 100 logs
            // nothing.
            if (sailPlayDiscount > decimal.Zero)
            {
                if (orderDiscount <= decimal.Zero)
                {
                    logger.Warning("Заказ №{Num}. После метода обновления скидки, она фактически не встала в заказ", order.Number);
                    return;
                }

                if (orderDiscount != sailPlayDiscount)
                {
                    logger.Warning("Заказ №{Num}. Скидка в заказе, и пришедшая из СП отличаются", order.Number);
                    return;
                }
            }
        }

        private static void LogWarnPoints(IOrder order, ILogger logger, Guid paymentTypeId, string paymentName,
            decimal points)
        {
            if (points > decimal.Zero)
            {
                if (order.Payments.Any(x => x.Type.Id == paymentTypeId))
                {
                    // Only the first payment of the point type is compared. Example: requested 50
                    // with a payment of 30 gives the warning.
                    var orderPoints = order.Payments.First(x => x.Type.Id == paymentTypeId).Sum;

                    if (orderPoints != points)
                    {
                        logger.Warning("The actual amount of {DiscountName} [{RealSum}] differs from the requested [{Sum}]",
                            paymentName, orderPoints, points);
                        return;
                    }
                }
                else
                {
                    logger.Warning("{DiscountName} payment type was not actually added to the order {Number}:{Id}", paymentName,
                        order.Number, order.Id);
                }
            }
        }
    }
}
