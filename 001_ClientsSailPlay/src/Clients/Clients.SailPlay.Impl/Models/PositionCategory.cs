using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Category data tag
    /// </summary>
    public class PositionCategory : BaseSailPlayModel
    {
        /// <summary>
        /// Integration ID (SKU)
        /// </summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }
    }
}
