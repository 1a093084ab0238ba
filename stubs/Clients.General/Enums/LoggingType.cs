// Stand-in for the maker's REST helper library (Clients.General): how much of a request and its response goes to the log.
namespace Clients.General.Enums
{
    public enum LoggingType
    {
        BaseInformation,
        None
    }
}
