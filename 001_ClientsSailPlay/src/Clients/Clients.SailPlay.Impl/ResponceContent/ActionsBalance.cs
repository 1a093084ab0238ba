using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class ActionsBalance : BaseSailPlayResponceContent
    {
        /// <summary>
        ///     Current available marketing actions in cart
        ///     for comparison with possible
        /// </summary>
        [JsonProperty("marketing_actions_info")]
        public ReadOnlyCollection<MarketingAction> MarketingActionInfo { get; set; }
    }
}
