using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class PurchaseCartPosition
    {
        /// <summary>
        /// Position count
        /// </summary>
        [JsonProperty("positions_count")]
        public int PositionsCount { get; set; }

        /// <summary>
        /// Category <see cref="PositionCategory"/> (in cases where it is from integration)
        /// </summary>
        [JsonProperty("category")]
        public PositionCategory Category { get; set; }

        /// <summary>
        /// Product <see cref="PositionProduct"/> (in cases where it is from integration)
        /// </summary>
        [JsonProperty("product")]
        public PositionProduct Product { get; set; }

        [JsonProperty("employee_id")]
        public string EmployeeId { get; set; }

        /// <summary>
        /// Total points for the operation without discount points
        /// </summary>
        [JsonProperty("discount_points_max")]
        public decimal DiscountPointsMax { get; set; }

        /// <summary>
        /// Original price of the position
        /// </summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>
        /// Position price after application of the calculation
        /// </summary>
        [JsonProperty("new_price")]
        public decimal NewPrice { get; set; }

        /// <summary>
        /// Position serial number
        /// </summary>
        [JsonProperty("num")]
        public int Num { get; set; }

        /// <summary>
        /// Количество позиций в корзине
        /// </summary>
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Points rate marketing action or multiplier
        /// </summary>
        [JsonProperty("points_rate")]
        public decimal PointsRate { get; set; }

        /// <summary>
        /// Discount points summary by position
        /// </summary>
        [JsonProperty("discount_points")]
        public decimal DiscountPoints { get; set; }

        /// <summary>
        /// Total points by position
        /// </summary>
        [JsonProperty("points")]
        public decimal Points { get; set; }

        /// <summary>
        /// Discount amount by position
        /// </summary>
        [JsonIgnore]
        public decimal Discount => Price - NewPrice - DiscountPoints; 
    }
}
