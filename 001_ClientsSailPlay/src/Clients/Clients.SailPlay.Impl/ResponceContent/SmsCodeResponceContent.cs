/*
 * Response holding the sms_code sent to a phone, kept as a string so leading zeros survive.
 */
using Clients.SailPlay.Base;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class SmsCodeResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Код, отправленный на телефон
        /// </summary>
        [JsonProperty("sms_code")]
        public string SmsCode { get; set; }
    }
}
