using System;
using Clients.SailPlay.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Models
{
    public class PurchaseData : BaseSailPlayModel
    {
        /// <summary>
        /// Признак, чек оплачен
        /// </summary>
        [JsonProperty("is_completed")]
        public bool IsCompleted { get; set; }

        /// <summary>
        /// ID точки оплаты
        /// </summary>
        [JsonProperty("store_department_id")]
        public string StoreDepartmentId { get; set; }

        /// <summary>
        /// Дата и время обработки чека - когда произошло начисление и списание (последний флаг полностью выполнен в 1)
        /// </summary>
        [JsonProperty("completed_date")]
        public DateTimeOffset? CompletedDate { get; set; }

        /// <summary>
        /// Внешний номер чека (обязательный параметр для операций apply)
        /// </summary>
        [JsonProperty("order_num")]
        public string OrderNum { get; set; }

        /// <summary>
        /// Количество баллов скидки, предполагаемое клиенту к списанию (положительное число - списание, отрицательное - начисление)
        /// Accounting - Negative value
        /// Debiting - Positive value
        /// </summary>
        [JsonProperty("points_delta")]
        public decimal PointsDelta { get; set; }

        /// <summary>
        /// Метка данных, идентификация чека, по которой в последующем можно проводить, например, отмену операций по нему (в случае возникновения запроса об удалении в боте)
        /// </summary>
        [JsonProperty("public_key")]
        public string PublicKey { get; set; }

        /// <summary>
        /// ID клиента в Sail-Play
        /// </summary>
        [JsonProperty("user_id")]
        public string UserId { get; set; }

        /// <summary>
        /// Дата покупки
        /// </summary>
        [JsonProperty("purchase_date")]
        public DateTimeOffset PurchaseDate { get; set; }

        /// <summary>
        /// Табельный номер комми (пин-код)
        /// </summary>
        [JsonProperty("clerk_pin")]
        public string ClerkPin { get; set; }

        /// <summary>
        /// Итоговая стоимость с учетом списании и скидок
        /// </summary>
        [JsonProperty("price")]
        public decimal Price { get; set; }
    }
}
