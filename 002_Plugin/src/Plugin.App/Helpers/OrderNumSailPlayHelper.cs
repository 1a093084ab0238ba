/*
 * Converts between the "number / orderId" order number format and the shorter forms used for
 * SailPlay and for display.
 */
using System;
using System.Linq;
using Serilog;

namespace Plugin.App.Helpers
{
    public static class OrderNumSailPlayHelper
    {
        public static string PrettifyOrderNum(string orderNum, ILogger logger = null)
        {
            try
            {
                // Keeps the text before the first " / ": "15 / <guid>" gives "№15", and a null
                // orderNum gives "№".
                return $"№{orderNum?.Split(new[] {" / "}, 2, StringSplitOptions.None)[0]}";
            }
            catch (Exception e)
            {
                logger?.Warning("Failed to get order number: {ErrorMessage}", e.Message);
                return "Не удалось получить номер заказа.";
            }
        }

        public static string GetOrderNum(this Guid orderId, int number)
        {
            if (orderId == default)
            {
                throw new ArgumentNullException(nameof(orderId));
            }

            // The output is the format that PrettifyOrderNum splits on " / ".
            return $"{number} / {orderId}";
        }

        public static string GetSailPlayNumber(string orderNumber)
        {
            // Keeps the last four characters and left-pads with '0': "12345" gives "2345" and "7"
            // gives "0007". orderNumber must not be null.
            return new string(orderNumber.Reverse().Take(4).Reverse().ToArray()).PadLeft(4, '0');
        }
    }
}
