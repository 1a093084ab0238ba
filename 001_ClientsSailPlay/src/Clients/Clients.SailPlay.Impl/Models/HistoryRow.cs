using System;
using Clients.SailPlay.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Models
{
    /// <summary>
    ///     User bonus history row
    /// </summary>
    public class HistoryRow : BaseSailPlayModel
    {
        /// <summary>
        ///     Action name
        /// </summary>
        [JsonProperty("action")]
        public string Action { get; set; }

        /// <summary>
        ///     The date when action's applied
        /// </summary>
        [JsonProperty("action_date")]
        public DateTimeOffset ActionDate { get; set; }

        /// <summary>
        ///     Is action completed
        /// </summary>
        [JsonProperty("is_completed")]
        public bool IsCompleted { get; set; }

        /// <summary>
        ///     Points count
        /// </summary>
        [JsonProperty("points_delta")]
        public int PointsDelta { get; set; }

        /// <summary>
        ///     Integration ID purchase
        /// </summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>
        ///     Purchase price
        /// </summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>
        ///     Points deducted
        /// </summary>
        [JsonProperty("debited_points_delta")]
        public int DebitedPointsDelta { get; set; }

        /// <summary>
        ///     Outlet ID
        /// </summary>
        [JsonProperty("store_department_id")]
        public int StoreDepartmentId { get; set; }
    }
}
