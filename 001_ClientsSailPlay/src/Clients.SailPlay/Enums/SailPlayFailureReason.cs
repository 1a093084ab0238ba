/*
 * Failure categories are numbered from 1, so the default value 0 matches none of them.
 */
namespace Clients.SailPlay.Enums
{
    public enum SailPlayFailureReason
    {
        Timeout = 1,
        Dns = 2,
        Connection = 3,
        Configuration = 4
    }
}
