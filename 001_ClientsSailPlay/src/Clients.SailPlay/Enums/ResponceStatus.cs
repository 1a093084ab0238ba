/*
 * StringEnumConverter and the EnumMember values map the JSON status strings "ok" and "error" to
 * these members.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResponceStatus
    {
        [EnumMember(Value = "ok")]
        Ok,

        [EnumMember(Value = "error")]
        Error
    }
}
