/*
 * Json.NET model of a reward, holding its type, its gift price as a decimal and its SKU list.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models;

public class Reward
{
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("gift_price")]
    public decimal GiftPrice { get; set; }

    [JsonProperty("skus")]
    public ReadOnlyCollection<string> Skus { get; set; }
}
