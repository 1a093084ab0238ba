using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class CalcData : BaseSailPlayResponceContent
    {
        /// <summary>
        ///     List of marketing action applied in cart (bonus points included)
        /// </summary>
        [JsonProperty("marketing_actions_applied")]
        public ReadOnlyCollection<MarketingAction> MarketingActionsApplied { get; set; }

        /// <summary>
        ///     List of marketing action with condition <see cref="CartData.TotalPrice" /> or with applied cart items
        /// </summary>
        [JsonProperty("possible_marketing_actions")]
        public ReadOnlyCollection<MarketingAction> PossibleMarketingActions { get; set; }

        /// <summary>
        ///     Cart info including output price (after all applied promocodes and bonus actions) and positions array
        /// </summary>
        [JsonProperty("cart")]
        public CartData Cart { get; set; }

        /// <summary>
        ///     Messages array of current environment <see cref="ReadOnlyCollection{String}" />
        /// </summary>
        [JsonProperty("recommendations")]
        public ReadOnlyCollection<string> Recommendations { get; set; }
    }
}
