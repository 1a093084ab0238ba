/*
 * Response whose events array becomes a read-only collection of UserTag items, exposed as Events.
 */
using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class UserTags:BaseSailPlayResponceContent
    {
        /// <summary>
        /// Events array <see cref="UserTag"/>
        /// </summary>
        [JsonProperty("events")]
        public ReadOnlyCollection<UserTag> Events { get; set; }
    }
}
