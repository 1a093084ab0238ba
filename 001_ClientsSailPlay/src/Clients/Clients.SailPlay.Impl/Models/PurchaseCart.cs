using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Basket information
    /// </summary>
    public class PurchaseCart
    {
        /// <summary>
        /// List of marketing action <see cref="MarketingAction"/> Current marketing actions of the client <see cref="Promocode"/>
        /// </summary>
        [JsonProperty("marketing_actions_applied")]
        public ReadOnlyCollection<MarketingAction> MarketingActionsApplied { get; set; }

        /// <summary>
        /// List of marketing action <see cref="MarketingAction"/> Possible marketing actions for the cart <see cref="Promocode"/>
        /// </summary>
        [JsonProperty("possible_marketing_actions")]
        public ReadOnlyCollection<MarketingAction> PossibleMarketingActions { get; set; }

        /// <summary>
        /// Basket information <see cref="CartData"/>
        /// </summary>
        [JsonProperty("cart")]
        public CartData Cart { get; set; }

        /// <summary>
        /// Messages list <see cref="ReadOnlyCollection{String}"/> 
        /// </summary>
        [JsonProperty("recommendations")]
        public ReadOnlyCollection<string> Recommendations { get; set; }
    }
}
