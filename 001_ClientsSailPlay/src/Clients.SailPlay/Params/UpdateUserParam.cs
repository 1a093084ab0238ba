/*
 * Fields that UpdateUser can change, each named on the wire by its EnumMember value. Besides the
 * profile fields shared with CreateUserParam, it has add_phone and new_phone but no email.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Params
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UpdateUserParam
    {
        [EnumMember(Value = "sex")]
        Sex,
        [EnumMember(Value = "first_name")]
        FirstName,
        [EnumMember(Value = "last_name")]
        LastName,
        [EnumMember(Value = "middle_name")]
        MiddleName,
        [EnumMember(Value = "birth_date")]
        BirthDate,
        [EnumMember(Value = "add_phone")]
        AddPhone,
        [EnumMember(Value = "new_phone")]
        NewPhone
    }
}
