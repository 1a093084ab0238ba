/*
 * Selects how a user is identified, by phone or by origin user id. UserPhone is the zero member,
 * so a default key-value pair picks it.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Params
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UserIdParam
    {
        [EnumMember(Value = "user_phone")]
        UserPhone,
        [EnumMember(Value = "origin_user_id")]
        OriginUserId
    }
}
