// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Enums): state of a status panel message.
namespace Plugin.Sdk.Enums
{
    public enum StatusPanelState
    {
        Unknow,
        Success,
        Warning,
        Error
    }
}
