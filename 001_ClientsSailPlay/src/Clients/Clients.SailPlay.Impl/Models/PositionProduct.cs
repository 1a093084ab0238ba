using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    /// <summary>
    /// Product data tag
    /// </summary>
    public class PositionProduct : BaseSailPlayModel
    {
        /// <summary>
        /// Integration ID (SKU)
        /// </summary>
        [JsonProperty("sku")]
        public string Sku { get; set; }
    }
}
