/*
 * Deserializes a user-attributes reply whose result object maps each attribute key to a list of
 * entries in three shapes. Dish keys hold a reference value, most other keys hold single-value
 * entries with a title, description, value and numeric value_id, and diet_restrictions holds
 * entries whose value and value_id are both lists. A dish reference carries a ref_id string, which
 * GetSkus turns into SKU strings by removing spaces and splitting on commas. Any failure there,
 * such as a null ref_id, is logged and yields an empty sequence, so callers can enumerate the
 * result without a guard.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Clients.SailPlay.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Clients.SailPlay.ResponceContent
{
    public class UserAttributes : BaseSailPlayResponceContent
    {
        [JsonProperty("result")]
        public UserAttributesResult Result { get; set; }
    }

    public class UserAttributesResult
    {
        /// <summary>
        /// The dish keys contain spaces and capitals, so they must match the reply's keys exactly.
        /// </summary>
        [JsonProperty("Favorite Dish")]
        public List<UserAttributesResultValue> FavouriteDish { get; set; }

        [JsonProperty("Recommended Dish")]
        public List<UserAttributesResultValue> RecommendedDish { get; set; }

        [JsonProperty("Bonus Dish")]
        public List<UserAttributesResultValue> BonusDish { get; set; }

        [JsonProperty("loyalty_status")]
        public List<UserAttributesStringValue> LoyaltyStatus { get; set; }

        [JsonProperty("fav_milk")]
        public List<UserAttributesStringValue> FavoriteMilk { get; set; }

        [JsonProperty("temp_preference")]
        public List<UserAttributesStringValue> TempPreference { get; set; }

        [JsonProperty("fav_syrup")]
        public List<UserAttributesStringValue> FavoriteSyrup { get; set; }

        [JsonProperty("fav_size")]
        public List<UserAttributesStringValue> FavoriteSize { get; set; }

        /// <summary>
        /// The only key whose entries hold lists of values and ids.
        /// </summary>
        [JsonProperty("diet_restrictions")]
        public List<UserAttributesListStringValue> DietRestrictions { get; set; }

    }

    public class UserAttributesResultValue
    {
        [JsonProperty("value")]
        public UserAttributesResultValueData Value { get; set; }
    }

    public class UserAttributesStringValue
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>
        /// A long, so a missing value_id reads as 0.
        /// </summary>
        [JsonProperty("value_id")]
        public long ValueId { get; set; }
    }

    public class UserAttributesListStringValue
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("value")]
        public List<string> Value { get; set; }

        [JsonProperty("value_id")]
        public List<long> ValueId { get; set; }
    }

    public class UserAttributesResultValueData
    {
        [JsonProperty("ref_type")]
        public string RefType { get; set; }

        /// <summary>
        /// Comma-separated SKU list, as split by GetSkus.
        /// </summary>
        [JsonProperty("ref_id")]
        public string RefId { get; set; }

        public IEnumerable<string> GetSkus()
        {
            try
            {
                // Split runs inside the try, so errors are caught. "A1, B2,C3" gives A1, B2 and
                // C3; an empty string gives one empty SKU.
                return RefId.Replace(" ", "").Split(',').AsEnumerable();
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                // Returning an empty sequence lets callers treat a bad ref_id like a dish with no
                // SKUs.
                return Enumerable.Empty<string>();
            }
        }
    }
}
