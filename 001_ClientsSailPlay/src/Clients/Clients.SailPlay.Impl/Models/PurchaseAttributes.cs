using System;
using Clients.SailPlay.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Models
{
    public class PurchaseAttributes
    {
        /// <summary>
        /// Тип оплаты (cash, cashless)
        /// </summary>
        [JsonProperty("payment_type")]
        public string PaymentType { get; set; }

        /// <summary>
        /// Тип доставки (delivery, pickup, inplace)
        /// </summary>
        [JsonProperty("delivery_type")]
        public string DeliveryType { get; set; }

        /// <summary>
        /// Дата открытия чека
        /// </summary>
        [JsonProperty("open_date_time")]
        public DateTime OpenDateTime { get; set; }

        /// <summary>
        /// Дата закрытия чека (обязательный параметр если используется Status=1 (Transaction completed))
        /// </summary>
        [JsonProperty("close_date_time")]
        public DateTime? CloseDateTime { get; set; }

        /// <summary>
        /// ID кассира(если есть)
        /// </summary>
        [JsonProperty("cashier_id")]
        public Guid? CashierId { get; set; }

        /// <summary>
        /// ID официанта (если есть)
        /// </summary>
        [JsonProperty("waiter_id")]
        public Guid? WaiterId { get; set; }

        /// <summary>
        /// Сколько было баллов изначально у клиента перед опросом (применяется для отдельных кейсов)
        /// </summary>
        [JsonProperty("before_total_points")]
        public int? BeforeTotalPoints { get; set; }

        /// <summary>
        /// Строковое значение дисконта не применяемое по возможностям клиента
        /// </summary>
        [JsonProperty("not_discount", NullValueHandling = NullValueHandling.Ignore)]
        public string NotDiscount { get; set; }

        /// <summary>
        /// Таймаут ответа пользователя (если за указанное время (в секундах) клиент ничего не ответил на вопрос, то боту будет передан соответствующий запрос).
        /// </summary>
        [JsonProperty("timeout", NullValueHandling = NullValueHandling.Ignore)]
        public string Timeout { get; set; }

        /// <summary>
        /// TRUE - признак того, что клиент имеет статус «Премиум» и возможности бонусной программы в части запределения размера доступного бонуса (скидки), а также правил начисления баллов - применяться быть не должны.
        /// </summary>
        [JsonProperty("premium", NullValueHandling = NullValueHandling.Ignore)]
        public string Premium { get; set; }

        /// <summary>
        /// IP адрес клиента с которого был отправлен запрос
        /// </summary>
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        /// <summary>
        /// TRUE - признак того, что продавец снял скидку (даже если она была применена) - при этом все правила CRM, а также ее статус, ранг и вес, возможности определять размер скидки должны определяться штатно
        /// </summary>
        [JsonProperty("discount_deleted", NullValueHandling = NullValueHandling.Ignore)]
        public string DiscountDeleted { get; set; }
    }
}
