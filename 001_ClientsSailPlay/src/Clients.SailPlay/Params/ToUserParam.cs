/*
 * Counterpart of FromUserParam for the merge target, using wire names with a to_ prefix for phone
 * or origin id.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Params
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ToUserParam
    {
        [EnumMember(Value = "to_phone")]
        ToPhone,
        [EnumMember(Value = "to_oid")]
        ToOid
    }
}
