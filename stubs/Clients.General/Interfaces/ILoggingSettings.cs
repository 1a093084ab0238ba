// Stand-in for the maker's REST helper library (Clients.General): what the logging of a request reads.
using Clients.General.Enums;

namespace Clients.General.Interfaces
{
    public interface ILoggingSettings
    {
        LoggingType LoggingFormat { get; }

        HandlingType SentryHandling { get; }
    }
}
