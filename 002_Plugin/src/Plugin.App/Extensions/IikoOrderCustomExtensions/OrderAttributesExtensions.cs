/*
 * Records and reads per-order flags in the order's external data through IExternalDataService. One
 * flag is the SailPlay discount expected for the order; the other is whether the last SailPlay
 * calculation request got no HTTP response. Values are stored as text and parsed back, so each
 * getter returns null when nothing parseable is stored. The expected discount has to be written
 * first, and GetExceptedDiscountMissingAttribute then compares it with the discount actually on
 * the order.
 */
using Plugin.Sdk.Interfaces;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Clients.SailPlay.ResponceContent;
using Plugin.Sdk.Models.CacheOptions;
using Clients.SailPlay.Models;
using Plugin.App.Interfaces;

namespace Plugin.App.Extensions
{
    public static class OrderAttributesExtensions
    {
        private const string TimeoutDataKey = "TimeoutData";
        private const string ExpectedDiscount = "ExpectedDiscount";

        /// <summary>
        /// Written with IsPublic set. decimal.ToString here and decimal.TryParse in the getters
        /// both use the current culture, so reading the value back depends on that culture being
        /// the same as at the write.
        /// </summary>
        public static void SetExpectedDiscount(this IOrder order, CartData cartData, IOrderDiscountService discountService, IExternalDataService externalDataService)
        {
            externalDataService.SetOrderExternalData(ExpectedDiscount, discountService.GetSailPlayDiscount(order, cartData).ToString(), order, new ExternalDataCacheOptions
            {
                IsPublic = true
            });
        }

        public static decimal? GetExceptedDiscount(this IOrder order, IExternalDataService externalDataService)
        {
            if (decimal.TryParse(externalDataService.TryGetOrderExternalData(ExpectedDiscount, order), out decimal discount))
            {
                return discount;
            }
            return null;
        }

        public static bool? GetExceptedDiscountMissingAttribute(this IOrder order, IOrderDiscountService discountService, IExternalDataService externalDataService)
        {
            if (decimal.TryParse(externalDataService.TryGetOrderExternalData(ExpectedDiscount, order), out decimal discount))
            {
                // Example: a stored "150" with an order discount of 120 gives true, equal values
                // give false, and no parseable value gives null.
                if (discountService.GetOrderDiscount(order) != discount)
                {
                    return true;
                }

                return false;
            }

            return null;
        }

        public static void UpdateTimeoutAttribute(this IOrder order, RestResponse<CalcData> resp, IExternalDataService externalDataService)
        {
            var options = new ExternalDataCacheOptions
            {
                IsPublic = true
            };

            // RestSharp reports status code 0 when no HTTP response arrived, as on a timeout or
            // network failure; only that case stores True.
            if (resp.StatusCode == 0)
            {
                externalDataService.SetOrderExternalData(TimeoutDataKey, true.ToString(), order, options);
            }
            else
            {
                externalDataService.SetOrderExternalData(TimeoutDataKey, false.ToString(), order, options);
            }
        }

        public static bool? GetTimeoutAttribute(this IOrder order, IExternalDataService externalDataService)
        {
            if (bool.TryParse(externalDataService.TryGetOrderExternalData(TimeoutDataKey, order), out bool value))
            {
                return value;
            }

            return null;
        }
    }
}
