/*
 * Signals that SailPlay could not be reached. The classifier builds it from a reason message, with
 * the original exception as the inner exception.
 */
using System;

namespace Clients.SailPlay.Exceptions;

public class SailPlayNotAvailableException : Exception
{
    public SailPlayNotAvailableException()
    {
    }

    public SailPlayNotAvailableException(string message) : base(message)
    {
    }

    public SailPlayNotAvailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
