/*
 * Promocode as returned in a promocodes list, with its number, linked order, applicability, usage
 * counters, state flags and group. It holds data only, so absent counters read as 0 and absent
 * flags as false.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class Promocode
    {
        [JsonProperty("can_be_applied")]
        public bool CanBeApplied { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>
        /// Actions the code could trigger, kept separate from the actions listed in
        /// MarketingAction.
        /// </summary>
        [JsonProperty("possible_marketing_action")]
        public ReadOnlyCollection<MarketingAction> PossibleMarketingAction { get; set; }

        [JsonProperty("marketing_action")]
        public ReadOnlyCollection<MarketingAction> MarketingAction { get; set; }

        [JsonProperty("receipted_count")]
        public int ReceiptedCount { get; set; }

        [JsonProperty("applied_count")]
        public int AppliedCount { get; set; }

        [JsonProperty("applied_times")]
        public int AppliedTimes { get; set; }

        [JsonProperty("is_expired")]
        public bool IsExpired { get; set; }

        [JsonProperty("is_referral")]
        public bool IsReferral { get; set; }

        [JsonProperty("is_published")]
        public bool IsPublished { get; set; }

        [JsonProperty("group")]
        public PromocodeGroup Group { get; set; }
    }
}
