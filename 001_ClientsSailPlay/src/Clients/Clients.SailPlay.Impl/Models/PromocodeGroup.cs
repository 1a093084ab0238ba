/*
 * Group settings reached through Promocode.Group; status and type stay raw integers with no enum
 * mapping here.
 */
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class PromocodeGroup : BaseSailPlayModel
    {

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("apply_items_once")]
        public bool IsApplyItemsOnce { get; set; }

        [JsonProperty("enabled")]
        public bool IsEnabled { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }
    }
}
