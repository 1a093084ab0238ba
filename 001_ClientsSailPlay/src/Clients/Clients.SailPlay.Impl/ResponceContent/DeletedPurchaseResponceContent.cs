using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class DeletedPurchaseResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Deleted purchase id
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Deleted purchase order number
        /// </summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }
    }
}
