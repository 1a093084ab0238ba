/*
 * A user's point balances. Confirmed and total are decimals, while spent, spent_extra and
 * unconfirmed are ints.
 */
using Newtonsoft.Json;

namespace Clients.SailPlay.Models;

public class UserPoints
{

    [JsonProperty("spent_extra")]
    public int SpentExtra { get; set; }

    [JsonProperty("confirmed")]
    public decimal Confirmed { get; set; }

    [JsonProperty("total")]
    public decimal Total { get; set; }

    [JsonProperty("spent")]
    public int Spent { get; set; }

    [JsonProperty("unconfirmed")]
    public int Unconfirmed { get; set; }
}
