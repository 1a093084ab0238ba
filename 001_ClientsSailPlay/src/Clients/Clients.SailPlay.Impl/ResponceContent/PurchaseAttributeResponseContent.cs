/*
 * Response listing purchase attributes under the attributes key, held in a mutable ICollection
 * rather than a read-only collection.
 */
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class PurchaseAttributeResponseContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Просмотр атрибутов
        /// </summary>
        [JsonProperty(PropertyName = "attributes")]
        public ICollection<PurchaseAttributeData> Attributes { get; set; }
    }
}
