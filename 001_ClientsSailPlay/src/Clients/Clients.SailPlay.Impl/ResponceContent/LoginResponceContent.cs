using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    /// <summary>
    /// Login response content
    /// </summary>
    public class LoginResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Access token
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// Is user/module are enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
