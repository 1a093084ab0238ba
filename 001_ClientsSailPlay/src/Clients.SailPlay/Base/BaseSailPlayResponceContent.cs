/*
 * Common envelope fields of SailPlay responses; StatusCode is nullable, so it stays null when a
 * response omits status_code.
 */
using Clients.SailPlay.Enums;
using Newtonsoft.Json;

namespace Clients.SailPlay.Base
{
    public class BaseSailPlayResponceContent
    {
        [JsonProperty("status")]
        public ResponceStatus Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("status_code")]
        public ResponceStatusCode? StatusCode { get; set; }
    }
}
