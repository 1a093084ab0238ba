/*
 * Base model holding the id and name fields that SailPlay JSON objects share.
 */
using Clients.SailPlay.Enums;
using Newtonsoft.Json;

namespace Clients.SailPlay.Base
{
    public class BaseSailPlayModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
