using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class PurchaseAttributeData
    {
        /// <summary>
        /// Уникальный, символьный идентификатор.
        /// </summary>
        [JsonProperty(PropertyName = "alias")]
        public string Alias { get; set; }

        /// <summary>
        /// Дата создания
        /// </summary>
        [JsonProperty(PropertyName = "create_date")]
        public string CreateDate { get; set; }

        /// <summary>
        /// Тип значения
        /// </summary>
        [JsonProperty(PropertyName = "value_type")]
        public string ValueType { get; set; }

        /// <summary>
        /// Id атрибута
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Описание атрибута
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }
    }
}
