/*
 * Stores split-order links as text in order external data and reads them back. A child order holds
 * its parent's id, number and provisional points, and a parent holds a comma-separated list of its
 * child ids. Every setter writes with the shared public options, and getters turn missing or
 * unparseable text into null or an empty collection, also when the service is null. GetChildOrders
 * resolves the stored child ids into orders through the operation service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    public static class ParentOrderExtensions
    {
        private const string СhildIdsKey = "ChildIds";
        private const string ParentOrderIdKey = "ParentOrderId";
        private const string ParentOrderNumberKey = "ParentOrderNumber";
        private const string ParentProvisionalPointsKey = "ParentProvisionalPoints";

        /// <summary>
        /// All setters in this class use these options. The sent flag in OrderSentExtensions is
        /// written with null options instead.
        /// </summary>
        private static readonly ExternalDataCacheOptions _publicExternalData = new ExternalDataCacheOptions
        {
            IsPublic = true,
        };

        public static Guid? GetParentId(this IOrder order, IExternalDataService externalDataService)
        {
            Guid.TryParse(externalDataService?.TryGetOrderExternalData(ParentOrderIdKey, order), out var result);

            // Missing or unparseable text leaves result at Guid.Empty, which is turned into null
            // so the caller sees no parent.
            return result != Guid.Empty ? result : (Guid?)null;
        }

        public static void SetParentId(this IOrder order, Guid parentId, IExternalDataService externalDataService)
        {
            externalDataService.SetOrderExternalData(ParentOrderIdKey, parentId.ToString(), order, _publicExternalData);
        }

        public static int? GetParentNumber(this IOrder order, IExternalDataService externalDataService)
        {
            if (!int.TryParse(externalDataService?.TryGetOrderExternalData(ParentOrderNumberKey, order), out var result))
            {
                return null;
            }

            return result;
        }

        public static void SetParentNumber(this IOrder order, int parentNumber, IExternalDataService externalDataService)
        {
            externalDataService.SetOrderExternalData(ParentOrderNumberKey, parentNumber.ToString(), order, _publicExternalData);
        }

        public static decimal? GetParentProvisionalPoints(this IOrder order, IExternalDataService externalDataService)
        {
            if (!decimal.TryParse(externalDataService?.TryGetOrderExternalData(ParentProvisionalPointsKey, order), out var result))
            {
                return null;
            }

            return result;
        }

        public static void SetParentProvisionalPoints(this IOrder order, decimal parentPoints, IExternalDataService externalDataService)
        {
            // The text is formatted and parsed with the current culture, so the value reads back
            // only while that culture stays the same.
            externalDataService.SetOrderExternalData(ParentProvisionalPointsKey, parentPoints.ToString(), order, _publicExternalData);
        }

        public static List<IOrder> GetChildOrders(this IOrder order, IOperationService operationService, IExternalDataService externalDataService)
        {
            var ordersCollection = new List<IOrder>();
            var childrenIds = GetChildIds(order, externalDataService);

            foreach (var childrenId in childrenIds)
            {
                // Ids are looked up in their stored order, and whatever the lookup returns is
                // added. The list therefore has one entry per parseable child id.
                ordersCollection.Add(operationService.TryGetOrderById(childrenId));
            }

            return ordersCollection;
        }

        public static ICollection<Guid> GetChildIds(this IOrder order, IExternalDataService externalDataService)
        {
            var childIds = externalDataService?.TryGetOrderExternalData(СhildIdsKey, order);

            if (string.IsNullOrWhiteSpace(childIds))
            {
                return Array.Empty<Guid>();
            }

            // Empty segments from doubled or trailing commas are removed, and entries that fail
            // Guid parsing are then skipped. So a valid id, an empty segment and one bad entry
            // together yield one id.
            var ids = childIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            return ids.Select(s => Guid.TryParse(s, out var childId) ? childId : (Guid?)null)
                      .Where(g => g.HasValue)
                      .Select(g => g.Value).ToList();
        }

        public static void SetChildIds(this IOrder order, ICollection<Guid> childIds, IExternalDataService externalDataService)
        {
            // A null or empty collection clears the key by writing null, and GetChildIds then
            // returns an empty array.
            if (childIds == null || childIds.Count == 0)
            {
                externalDataService.SetOrderExternalData(СhildIdsKey, null, order, _publicExternalData);
                return;
            }

            // The Guids are joined in their default hyphenated form, which GetChildIds parses
            // back.
            var ids = string.Join(",", childIds);
            externalDataService.SetOrderExternalData(СhildIdsKey, ids, order, _publicExternalData);
        }
    }
}
