/*
 * Identifies the source user in MergeUsers by phone or origin id, using wire names with a from_
 * prefix.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Params
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FromUserParam
    {
        [EnumMember(Value = "from_phone")]
        FromPhone,
        [EnumMember(Value = "from_oid")]
        FromOid
    }
}
