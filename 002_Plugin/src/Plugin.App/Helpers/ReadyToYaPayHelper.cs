/*
 * Stores a per-order ready_to_ya_pay flag as "True"/"False" text in the order's external data. The
 * getter returns it as raw text, so callers parse it themselves. TrySetReadyToYaPay looks the
 * order up by Id before writing.
 */
using System;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers
{
    public class ReadyToYaPayHelper
    {
        public const string ReadyTyYaPayCacheKey = "ready_to_ya_pay";

        public static bool TrySetReadyToYaPay(Guid orderId, IOperationService operationService, IExternalDataService externalDataService, bool value)
        {
            // Returns false without writing when the Id is the default Guid or no order is found
            // for it, and true after a write.
            if (orderId != default)
            {
                var order = operationService.TryGetOrderById(orderId);

                if (order != null)
                {
                    SetReadyToYaPay(order, externalDataService, value);

                    return true;
                }
            }

            return false;
        }

        public static void SetReadyToYaPay(IOrder order, IExternalDataService externalDataService, bool value)
        {
            externalDataService.SetOrderExternalData(ReadyTyYaPayCacheKey, value.ToString(), order);
        }

        public static string GetReadyToYaPay(IOrder order, IExternalDataService externalDataService)
        {
            return externalDataService.TryGetOrderExternalData(ReadyTyYaPayCacheKey, order);
        }
    }
}
