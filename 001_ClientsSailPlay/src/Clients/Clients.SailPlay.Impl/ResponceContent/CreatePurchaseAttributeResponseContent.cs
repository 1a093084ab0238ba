/*
 * Reply to creating a purchase attribute, carrying the same alias, description, value type, id and
 * creation date fields as PurchaseAttributeData on top of the base response content.
 */
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class CreatePurchaseAttributeResponseContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Дата создания аттрибута
        /// </summary>
        [JsonProperty(PropertyName = "create_date")]
        public string CreateDate { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "alias")]
        public string Alias { get; set; }

        [JsonProperty(PropertyName = "value_type")]
        public string ValueType { get; set; }

        /// <summary>
        /// A plain int, so it reads as 0 if the reply omits it.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }
    }
}
