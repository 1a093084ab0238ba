// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Enums): how a dialog window is attached to the host process.
namespace Plugin.Sdk.Wpf.Enums
{
    public enum ProcessAttachingType
    {
        Process
    }
}
