using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class ExtraPoints
    {
        /// <summary>
        ///     Additional points count applied in cart
        /// </summary>
        [JsonProperty("points_delta")]
        public decimal PointsDelta { get; set; }
    }
}
