using Newtonsoft.Json;

namespace Clients.SailPlay.RequestBody
{
    /// <summary>
    /// Тело запроса авторизации для получения токена
    /// </summary>
    public class LoginRequestBody
    {
        /// <summary>
        /// Идентификатор кассира
        /// </summary>
        [JsonProperty("store_department_id")]
        public string StoreDepartmentId { get; set; }

        /// <summary>
        /// Ключ кассира
        /// </summary>
        [JsonProperty("store_department_key")]
        public string StoreDepartmentKey { get; set; }

        /// <summary>
        /// Пин код (формирует администратор в Рекомменди)
        /// </summary>
        [JsonProperty("pin_code")]
        public string PinCode { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="storeDepartmentId">Идентификатор кассира</param>
        /// <param name="storeDepartmentKey">Ключ кассира</param>
        /// <param name="pinCode">Пин код (формирует администратор в Рекомменди)</param>
        public LoginRequestBody(string storeDepartmentId, string storeDepartmentKey, string pinCode)
        {
            StoreDepartmentId = storeDepartmentId;
            StoreDepartmentKey = storeDepartmentKey;
            PinCode = pinCode;
        }

        /// <summary>
        /// Возвращает строковое представление объекта.
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            return $"store_department_id={StoreDepartmentId}&store_department_key={StoreDepartmentKey}&pin_code={PinCode}";
        }
    }
}
