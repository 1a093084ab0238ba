/*
 * Json.NET model of a SailPlay user profile that extends the shared response content type. It
 * carries names, ids, contact data, gender, referral promocode, birth date, auth hash, point
 * balances and a history list.
 */
using Clients.SailPlay.Base;
using System;
using System.Collections.ObjectModel;

using Clients.SailPlay.Enums;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class UserData : BaseSailPlayResponceContent
    {
        [JsonProperty("last_name")]
        public string LastName { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("middle_name")]
        public string MiddleName { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("origin_user_id")]
        public string OriginUserId { get; set; }

        /// <summary>
        /// Gender.None is the value that the request helpers skip when sending a gender.
        /// </summary>
        [JsonProperty("sex")]
        public Gender Sex { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("referral_promocode")]
        public string ReferralPromocode { get; set; }

        /// <summary>
        /// Nullable, so a user without a birth date deserializes to null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("birth_date")]
        public DateTime? BirthDate { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("auth_hash")]
        public string AuthHash { get; set; }

        [JsonProperty("points")]
        public UserPoints Points { get; set; }

        [JsonProperty("history")]
        public ReadOnlyCollection<HistoryRow> History { get; set; }
    }
}
