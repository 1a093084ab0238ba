/*
 * Typed attribute holder: a type string plus its values as read-only strings.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class Attribute
    {

        [JsonProperty("vals")]
        public ReadOnlyCollection<string> Vals { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
