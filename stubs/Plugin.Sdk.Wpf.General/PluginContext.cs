// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.General): the plug-in's Autofac container shared with the SDK.
using Autofac;

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        public static ILifetimeScope Container { get; set; }
    }
}
