/*
 * Keeps the order's check-in type in its external data as the enum name and reads it back. Reading
 * falls back to CheckInType.Phone when the stored value is absent or does not parse, so callers
 * always get a type.
 */
using System;
using Plugin.App.Enums;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class OrderCheckInTypeExtensions
    {
        private const string CheckInTypeKey = "CheckInType";

        public static void SetCheckInType(this IOrder order, CheckInType checkInType, IExternalDataService externalDataService, ILogger logger)
        {
            externalDataService.SetOrderExternalData(CheckInTypeKey, checkInType.ToString(), order);

            logger.Debug("Заказ №{Number}. По ключу {Key} было записано значение {Value}", order.Number, CheckInTypeKey, Enum.GetName(typeof(CheckInType), checkInType));
        }

        /// <summary>
        /// The result comes only from the stored attribute, read through the private overload
        /// below.
        /// </summary>
        public static CheckInType GetCheckinType(this IOrder order, string phone, string card, IExternalDataService externalDataService, ILogger logger)
        {
            var checkInType = order.GetCheckinType(externalDataService, logger);

            return checkInType;
        }

        private static CheckInType GetCheckinType(this IOrder order, IExternalDataService externalDataService, ILogger logger)
        {
            // Example: a stored "Card" gives CheckInType.Card, and no stored value gives Phone.
            return Enum.TryParse(externalDataService.TryGetOrderExternalData(CheckInTypeKey, order), out CheckInType checkInType) ? checkInType : CheckInType.Phone;
        }
    }
}
