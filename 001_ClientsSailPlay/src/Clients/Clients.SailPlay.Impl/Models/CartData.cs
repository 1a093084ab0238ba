using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class CartData : BaseSailPlayModel
    {
        /// <summary>
        ///     Positions count in cart
        /// </summary>
        [JsonProperty("positions_count")]
        public int PositionsCount { get; set; }

        /// <summary>
        ///     Additional points given
        /// </summary>
        [JsonProperty("extra_points")]
        public ExtraPoints ExtraPoints { get; set; }

        /// <summary>
        ///     Total points for cart
        /// </summary>
        [JsonProperty("total_points")]
        public decimal TotalPoints { get; set; }

        /// <summary>
        ///     Text block from marketing actions (no bonus)
        /// </summary>
        [JsonProperty("text_blocks")]
        public ReadOnlyCollection<PurchaseCartTextBlock> TextBlocks { get; set; }

        /// <summary>
        ///     Cart price
        /// </summary>
        [JsonProperty("total_price")]
        public decimal TotalPrice { get; set; }

        /// <summary>
        ///     Maximum bonus points count for customer
        /// </summary>
        [JsonProperty("total_discount_points_max_for_user")]
        public int TotalDiscountPointsMaxForUser { get; set; }

        /// <summary>
        ///     Information about cart positions <see cref="PurchaseCartPosition" />
        /// </summary>
        [JsonProperty("positions")]
        public ReadOnlyCollection<PurchaseCartPosition> Positions { get; set; }

        /// <summary>
        ///     Maximum bonus points count for cart
        /// </summary>
        [JsonProperty("total_discount_points_max")]
        public int TotalDiscountPointsMax { get; set; }
    }
}
