using System.Collections.ObjectModel;
using Clients.SailPlay.Base;
using Clients.SailPlay.Models;
using Newtonsoft.Json;

namespace Clients.SailPlay.ResponceContent
{
    public class CategoryTagsResponceContent : BaseSailPlayResponceContent
    {
        /// <summary>
        /// Last page of pagination
        /// </summary>
        [JsonProperty("last_page")]
        public int LastPage { get; set; }

        /// <summary>
        /// Rows collection per page
        /// </summary>
        [JsonProperty("per_page")]
        public int PerPage { get; set; }

        /// <summary>
        /// Number of current page
        /// </summary>
        [JsonProperty("page")]
        public int Page { get; set; }

        /// <summary>
        /// Total count
        /// </summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        /// <summary>
        /// List of <see cref="TagCategory"/>
        /// </summary>
        [JsonProperty("data")]
        public ReadOnlyCollection<TagCategory> Data { get; set; }
    }
}
