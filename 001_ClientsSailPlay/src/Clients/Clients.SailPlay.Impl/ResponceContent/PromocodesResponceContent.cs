/*
 * Response whose promocodes array becomes read-only Promocode items, each carrying its own
 * marketing actions and group.
 */
using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class PromocodesResponceContent: BaseSailPlayResponceContent
    {
        /// <summary>
        /// List of promocodes <see cref="Promocode"/>
        /// </summary>
        [JsonProperty("promocodes")]
        public ReadOnlyCollection<Promocode> Promocodes { get; set; }
    }
}
