using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class PurchaseResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Основные данные чека <see cref="PurchaseData"/>
        /// </summary>
        [JsonProperty("purchase")]
        public PurchaseData Purchase { get; set; }

        /// <summary>
        /// Информация о корзине <see cref="PurchaseCart"/>
        /// </summary>
        [JsonProperty("cart")]
        public PurchaseCart Cart { get; set; }
    }
}
