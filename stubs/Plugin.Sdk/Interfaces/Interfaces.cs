// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Interfaces): the services and markers the plug-in's classes use.
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Menu;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
    /// Values kept per order in the host's order external data.
    public interface IExternalDataService
    {
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null);

        string TryGetOrderExternalData(string key, IOrder order);
    }

    /// A background worker created at the plug-in's start.
    public interface IWorker
    {
    }

    /// A handler of the host's notifications created at the plug-in's start.
    public interface IEventsHandler
    {
    }

    /// The plug-in's constants.
    public interface IGeneralConstantsService
    {
        string ComponentKey { get; }

        string IikoUserPin { get; }
    }

    /// Products of the host's menu.
    public interface IAssortmentService
    {
        IProduct GetProductByIdentifier(string identifier);
    }
}
