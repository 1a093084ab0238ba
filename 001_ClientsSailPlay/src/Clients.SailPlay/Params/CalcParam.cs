/*
 * Keys for the Calc request dictionary; each EnumMember value is the parameter's wire name.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Params
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CalcParam
    {
        /// <summary>
        /// The first two names match the UserIdParam wire names.
        /// </summary>
        [EnumMember(Value = "user_phone")]
        UserPhone,
        [EnumMember(Value = "origin_user_id")]
        OriginUserId,
        [EnumMember(Value = "cart")]
        Cart,
        [EnumMember(Value = "promocodes")]
        Promocodes,
        /// <summary>
        /// discount_points_writeoff also appears in CreatePurchaseParam.
        /// </summary>
        [EnumMember(Value = "discount_points_writeoff")]
        DiscountPointsWriteoff,
        [EnumMember(Value = "card_numbers")]
        CardNumbers,
        [EnumMember(Value = "verbose")]
        Verbose,
        [EnumMember(Value = "attrs")]
        Attrs
    }
}
