// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Models.CacheOptions): how a value is written to the order's external data.
using Resto.Front.Api.Data.Security;

namespace Plugin.Sdk.Models.CacheOptions
{
    public class ExternalDataCacheOptions
    {
        public bool IsPublic { get; set; }

        public ICredentials Credentials { get; set; }
    }
}
