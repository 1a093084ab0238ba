using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class PurchaseCartTextBlock
    {
        /// <summary>
        /// Marketing action, which gives bonus points (if they are) <see cref="MarketingAction"/>
        /// </summary>
        [JsonProperty("marketing_action")]
        public MarketingAction MarketingAction { get; set; }

        /// <summary>
        /// Text block value
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
