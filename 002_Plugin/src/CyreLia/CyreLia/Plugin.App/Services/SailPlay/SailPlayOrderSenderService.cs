using System;
using Newtonsoft.Json;

namespace Plugin.App.Services.SailPlay
{
    public class OrderAttributes
    {
        /// <summary>
		/// Тип оплаты (electronic_payment / cash)
		/// </summary>
		[JsonProperty("payment_method")]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Тип доставки (регламентированные значения: delivery - доставка, during - в зале)
        /// </summary>
        [JsonProperty("delivery_type")]
        public string DeliveryType { get; set; }

        /// <summary>
        /// Дата открытия чека (также будет использоваться как дата операции в системе)
        /// </summary>
        [JsonProperty("open_date_time")]
        public DateTime OpenDateTime { get; set; }

        /// <summary>
        /// Дата закрытия чека
        /// </summary>
        [JsonProperty("close_date_time", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? CloseDateTime { get; set; }

        /// <summary>
        /// UUID пользователя, открывшего чек (apikey пользователя)
        /// </summary>
        [JsonProperty("cashier_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? CashierId { get; set; }

        /// <summary>
        /// Полное имя пользователя (кассира), открывшего чек
        /// </summary>
        [JsonProperty("cashier_name", NullValueHandling = NullValueHandling.Ignore)]
        public string CashierName { get; set; }

        [JsonProperty("waiter_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? WaiterId { get; set; }
        [JsonProperty("waiter_name", NullValueHandling = NullValueHandling.Ignore)]
        public string WaiterName { get; set; }
        [JsonProperty("before_total_points", NullValueHandling = NullValueHandling.Ignore)]
        public int? BeforeTotalPoints { get; set; }

        /// <summary>
        /// Источник создания чека, нужно будет для аналитики
        /// </summary>
        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        /// <summary>
        /// Запись транзакции с признаком списания или начисления (true - списание / false - начисление)
        /// </summary>
        [JsonProperty("write_off")]
        public bool WriteOff { get; set; }

        /// <summary>
        /// Чек пробит вручную?
        /// </summary>
        [JsonProperty("check_in_by_hand", NullValueHandling = NullValueHandling.Ignore)]
        public bool? CheckInByHand { get; set; }

        /// <summary>
        /// Бонусные баллы не начислены и не списаны
        /// </summary>
        [JsonProperty("not_discount")]
        public bool NotDiscount { get; set; }

        /// <summary>
        /// Скидочные баллы. Те баллы, которые были начислены или списаны в момент прихода чека (при погашении)
        /// </summary>
        [JsonProperty("external_discount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? ExternalDiscount { get; set; }

        /// <summary>
        /// Сумма которой была оплачена баллами: LoyaltyTransactionAmount
        /// </summary>
        [JsonProperty("external_discount_payment", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? ExternalDiscountPayment { get; set; }

        /// <summary>
        /// Версия плагина
        /// </summary>
        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; }

        /// <summary>
        /// Статус чека (closed)
        /// </summary>
        [JsonProperty("order_status")]
        public string OrderStatus { get; set; }

        /// <summary>
        /// Название ресторана
        /// </summary>
        [JsonProperty("restaurant_name")]
        public string RestaurantName { get; set; }

        /// <summary>
        /// Название группы касс
        /// </summary>
        [JsonProperty("terminal_group_name")]
        public string TerminalGroupName { get; set; }

        /// <summary>
        /// Название кассы
        /// </summary>
        [JsonProperty("terminal_name")]
        public string TerminalName { get; set; }

        /// <summary>
        /// Является ли чек "разбитым"? true - чек получился путем разбития другого. false - чек обычный
        /// </summary>
        [JsonProperty("is_order_split", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsOrderSplit { get; set; }

        /// <summary>
        /// Дочерние чеки? Только если is_orders_split == true
        /// </summary>
        [JsonProperty("child_orders", NullValueHandling = NullValueHandling.Ignore)]
        public string ChildOrders { get; set; }

        [JsonProperty("timeout", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Timeout { get; set; }
        [JsonProperty("expected_discount_missing", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ExpectedDiscountMissing { get; set; }
        [JsonProperty("Ready_to_YA.PAY", NullValueHandling = NullValueHandling.Ignore)]
        public string ReadyToYA { get; set; }
        [JsonProperty("payment_type", NullValueHandling = NullValueHandling.Ignore)]
        public string PaymentType { get; set; }
        [JsonProperty("channel")]
        public string Channel { get; set; } = "cash register";
    }
}
