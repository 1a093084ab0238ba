/*
 * Response whose marketing_actions array becomes a read-only collection of MarketingAction,
 * exposed as MarketingActionItems.
 */
using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class MarketingActions:BaseSailPlayResponceContent
    {
        /// <summary>
        /// List of <see cref="Models.MarketingAction" />
        /// </summary>
        [JsonProperty("marketing_actions")]
        public ReadOnlyCollection<MarketingAction> MarketingActionItems { get; set; }
    }
}
