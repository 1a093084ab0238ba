/*
 * Decides whether a failed REST response means SailPlay could not be reached, and if so rewrites
 * it into a response carrying SailPlayNotAvailableException. TryClassifyFailure looks first at a
 * null response, then at a timed-out status, then at the error exception. TryClassifyException
 * walks the exception and its inner chain. ProcessAvailabilityState uses the result to swap the
 * caller's response through a ref parameter, leaving successes and unclassified failures
 * untouched.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Exceptions;
using RestSharp;

namespace Clients.SailPlay.Helpers;

/// <summary>
/// Общая классификация сбоев недоступности SailPlay.
/// </summary>
public static class SailPlayAvailabilityClassifier
{
    /// <summary>
    /// Replaces the response with a new one holding only the wrapped exception and message; the
    /// original status code, content and data are not copied. For example, a timeout with
    /// ErrorMessage "x" becomes "Timeout problem. x".
    /// </summary>
    public static void ProcessAvailabilityState(ref RestResponse response)
    {
        if (TryClassifyFailure(response, out var reason))
        {
            var message = $"{reason} problem. {response?.ErrorMessage}";
            response = new RestResponse
            {
                ErrorException = new SailPlayNotAvailableException(message, response?.ErrorException),
                ErrorMessage = message
            };
        }
    }

    /// <summary>
    /// This generic overload is needed because a ref RestResponse&lt;TEntity&gt; variable cannot be
    /// passed to a ref RestResponse parameter.
    /// </summary>
    public static void ProcessAvailabilityState<TEntity>(ref RestResponse<TEntity> response)
        where TEntity : class
    {
        if (TryClassifyFailure(response, out var reason))
        {
            var message = $"{reason} problem. {response?.ErrorMessage}";
            response = new RestResponse<TEntity>
            {
                ErrorException = new SailPlayNotAvailableException(message, response?.ErrorException),
                ErrorMessage = message
            };
        }
    }

    public static bool TryClassifyFailure(RestResponse response, out SailPlayFailureReason reason)
    {
        reason = default;
        // A null response counts as a Configuration failure, which matches the null that Login
        // produces when TryGetClient rejects the server URL.
        if (response == null)
        {
            reason = SailPlayFailureReason.Configuration;
            return true;
        }

        // The status is checked before the exception, so a timeout is classified even when
        // ErrorException is null.
        if (response.ResponseStatus == ResponseStatus.TimedOut)
        {
            reason = SailPlayFailureReason.Timeout;
            return true;
        }

        return TryClassifyException(response.ErrorException, out reason);
    }

    public static bool TryClassifyFailure<T>(RestResponse<T> response, out SailPlayFailureReason reason)
    {
        reason = default;
        if (response == null)
        {
            reason = SailPlayFailureReason.Configuration;
            return true;
        }

        if (response.ResponseStatus == ResponseStatus.TimedOut)
        {
            reason = SailPlayFailureReason.Timeout;
            return true;
        }

        return TryClassifyException(response.ErrorException, out reason);
    }

    public static bool TryClassifyException(Exception exception, out SailPlayFailureReason reason)
    {
        reason = default;
        // Returning false on null also ends the recursion over InnerException.
        if (exception == null)
        {
            return false;
        }

        if (exception is TimeoutException or TaskCanceledException or OperationCanceledException)
        {
            reason = SailPlayFailureReason.Timeout;
            return true;
        }

        // WebException statuses not listed below are left unclassified here and fall through to
        // the inner-exception check.
        if (exception is WebException webException)
        {
            switch (webException.Status)
            {
                case WebExceptionStatus.Timeout:
                    reason = SailPlayFailureReason.Timeout;
                    return true;
                case WebExceptionStatus.NameResolutionFailure:
                    reason = SailPlayFailureReason.Dns;
                    return true;
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                    reason = SailPlayFailureReason.Connection;
                    return true;
            }
        }

        if (exception is SocketException)
        {
            reason = SailPlayFailureReason.Connection;
            return true;
        }

        // Searches the inner chain. An exception wrapping a SocketException yields Connection,
        // while an AuthenticationException with no inner returns false.
        return exception.InnerException != null &&
               TryClassifyException(exception.InnerException, out reason);
    }
}
