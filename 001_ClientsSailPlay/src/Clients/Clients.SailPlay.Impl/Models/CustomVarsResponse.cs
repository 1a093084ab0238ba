using System.Collections.Generic;
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.Models
{
    public class CustomVarsResponse : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Данные пользователя
        /// </summary>
        [JsonProperty("user")]
        public UserInfo User { get; set; }

        /// <summary>
        /// Имя и значение кастомной переменной
        /// </summary>
        [JsonProperty("vars")]
        public List<CustomVar> Vars { get; set; }
    }

    public class UserInfo
    {
        /// <summary>
        /// Телефон пользователя
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Номер карты пользователя
        /// </summary>
        [JsonProperty("origin_user_id")]
        public string Card { get; set; }

        /// <summary>
        /// адрес электронной почты
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }
    }

    public class CustomVar
    {
        /// <summary>
        /// Имя кастомной переменной
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// значение кастомной переменной
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
