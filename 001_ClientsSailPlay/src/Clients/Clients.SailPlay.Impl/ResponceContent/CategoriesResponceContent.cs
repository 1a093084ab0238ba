/*
 * Response whose data array becomes read-only TagCategory items, with none of the paging fields of
 * the category tags response.
 */
using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class CategoriesResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// List of <see cref="TagCategory"/>
        /// </summary>
        [JsonProperty("data")]
        public ReadOnlyCollection<TagCategory> Data { get; set; }
    }
}
