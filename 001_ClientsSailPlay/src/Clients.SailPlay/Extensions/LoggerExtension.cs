/*
 * Logs an AuthenticationException at Information level with a fixed template, ignoring message.
 * Any other exception is logged at Error with message. A null logger writes nothing.
 */
using System;
using System.Security.Authentication;
using Serilog;

namespace Clients.SailPlay.Extensions;

public static class LoggerExtension
{
    public static void WriteExceptionToLog(this ILogger logger, Exception exception, string message)
    {
        if (exception is AuthenticationException)
        {
            logger?.Information(exception, "Authentication failed: {ErrorMessage}", exception.Message);
        }
        else
            logger?.Error(exception, message);
    }
}
