// Stand-in for the maker's REST helper library (Clients.General): whether a failed request is reported (logged as an error, which the Sentry sink picks up) or ignored.
namespace Clients.General.Enums
{
    public enum HandlingType
    {
        Report,
        Ignore
    }
}
