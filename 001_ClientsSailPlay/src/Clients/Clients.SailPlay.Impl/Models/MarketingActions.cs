using System;
using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Marketing action
    /// </summary>
    public class MarketingAction : BaseSailPlayModel
    {
        /// <summary>
        /// Current status of marketing action (0 -unpublished, 1 - published)
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// A message to the client about the application of the marketing action
        /// </summary>
        [JsonProperty("client_msg")]
        public string ClientMsg { get; set; }

        /// <summary>
        /// Description of the marketing action
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Service information about the application of the marketing action
        /// </summary>
        [JsonProperty("service_msg")]
        public string ServiceMsg { get; set; }

        /// <summary>
        /// Bonuses given <see cref="Reward"/>
        /// </summary>
        [JsonProperty("rewards")]
        public ReadOnlyCollection<Reward> Rewards { get; set; }

        /// <summary>
        /// Attributes of the marketing action
        /// </summary>
        [JsonProperty("attributes")]
        public ReadOnlyDictionary<string, string> Attributes { get; set; }

        /// <summary>
        /// Alias of the marketing action
        /// </summary>
        [JsonProperty("alias")]
        public string Alias { get; set; }

        /// <summary>
        /// End date of the marketing action
        /// </summary>
        [JsonProperty("till_date")]
        public DateTimeOffset TillDate { get; set; }

        /// <summary>
        /// Remaining count
        /// </summary>
        [JsonProperty("remaining_count")]
        public decimal? RemainingCount { get; set; }

        /// <summary>
        /// Remaining quantity
        /// </summary>
        [JsonProperty("remaining_quantity")]
        public decimal? RemainingQuantity { get; set; }

        /// <summary>
        /// Remaining discount
        /// </summary>
        [JsonProperty("remaining_discount")]
        public decimal? RemainingDiscount { get; set; }
    }
}
