// Stand-in for the maker's REST helper library (Clients.General): logging settings of one request.
using Clients.General.Enums;
using Clients.General.Interfaces;

namespace Clients.General.Settings
{
    public class LoggingSettings : ILoggingSettings
    {
        public LoggingType LoggingFormat { get; set; }

        public HandlingType SentryHandling { get; set; }
    }
}
