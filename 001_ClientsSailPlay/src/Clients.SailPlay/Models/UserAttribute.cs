/*
 * Holds one attribute value typed as object, so Json.NET fills it with whatever the JSON holds.
 */
using Newtonsoft.Json;

namespace Clients.SailPlay.Models;

public class UserAttribute
{
    [JsonProperty("value")]
    public object Value { get; set; }
}
