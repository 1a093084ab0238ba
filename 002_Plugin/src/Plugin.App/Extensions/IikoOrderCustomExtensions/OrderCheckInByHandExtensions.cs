/*
 * Stores and reads whether the guest check-in on an order was entered by hand, kept as
 * "True"/"False" text in the order's external data, and logs each written value at Debug level.
 */
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class OrderCheckInByHandExtensions
    {
        private const string CheckInByHandKey = "CheckInByHandKey";

        public static void SetCheckInByHand(this IOrder order, bool value, IExternalDataService externalDataService, ILogger logger)
        {
            externalDataService.SetOrderExternalData(CheckInByHandKey, value.ToString(), order);

            logger.Debug("Заказ №{Number}. По ключу {Key} было записано значение {Value}", order.Number, CheckInByHandKey, value);
        }
        
        public static bool? GetCheckInByHand(this IOrder order, IExternalDataService externalDataService )
        {
            var attrValue = externalDataService.TryGetOrderExternalData(CheckInByHandKey, order);
            
            // An empty value and an unparseable one both count as true, so true is the default for
            // orders where the flag was never set.
            if (string.IsNullOrWhiteSpace(attrValue))
            {
                return true;
            }

            if (bool.TryParse(attrValue, out var value))
            {
                return value;
            }

            return true;
        }
    }
}
