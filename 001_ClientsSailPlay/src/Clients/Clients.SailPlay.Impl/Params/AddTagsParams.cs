using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Params
{
    public class AddTagsParams
    {
        /// <summary>
        /// UUID кассира
        /// </summary>
        [JsonProperty("cashier_id")]
        public Guid CashierId { get; set; }

        /// <summary>
        /// Название сотрудника
        /// </summary>
        [JsonProperty("cashier_name")]
        public string CashierName { get; set; }

        /// <summary>
        /// ID точки продаж
        /// </summary>
        [JsonProperty("store_department_id")]
        public string StoreDepartmentId { get; set; }
    }
}
