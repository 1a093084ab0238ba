/*
 * Line item serialized to JSON for the loyalty service. Sku, name, price, quantity and discount
 * points are written directly, while Discount and Id never reach the payload. The nullable
 * ParentPositionNum, MtsCashback and IsModifer are written only through string-valued read-only
 * twins, which are omitted when null.
 */
using System;
using Newtonsoft.Json;
using Serilog;

namespace Clients.SailPlay.Models
{
    public class Product
    {
        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("discount_points")]
        public decimal? DiscountPoints { get; set; }

        [JsonProperty("min_price", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? MinPrice { get; set;}

        [JsonIgnore]
        public decimal Discount { get; set; }

        [JsonIgnore]
        public int? ParentPositionNum { get; set; }

        /// <summary>
        /// Read-only, so deserializing never fills ParentPositionNum; a value of 3 is sent as "3".
        /// </summary>
        [JsonProperty("parent_position_num", NullValueHandling = NullValueHandling.Ignore)]
        public string ParentPositionNumStr => ParentPositionNum?.ToString();

        [JsonProperty("size_ml", NullValueHandling = NullValueHandling.Ignore)]
        public string Size { get; set; }

        [JsonIgnore]
        public bool? IsModifer { get; set; }

        [JsonIgnore]
        public bool? MtsCashback { get; set; }

        /// <summary>
        /// For example, true gives "True", which is lowercased to "true".
        /// </summary>
        [JsonProperty("mts_cashback", NullValueHandling = NullValueHandling.Ignore)]
        public string MtsCashbackStr => MtsCashback?.ToString()?.ToLower();

        /// <summary>
        /// true sends "1", false sends "0", and null drops the key.
        /// </summary>
        [JsonProperty("is_modifer", NullValueHandling = NullValueHandling.Ignore)]
        public string IsModiferStr => IsModifer == true ? "1" : (IsModifer == false ? "0" : null);

        [JsonIgnore]
        public int Id { get; set; }
    }
}
