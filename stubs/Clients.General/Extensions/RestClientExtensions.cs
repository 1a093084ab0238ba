// Stand-in for the maker's REST helper library (Clients.General): RestClient calls with logging, caching and retries.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Clients.General.Enums;
using Clients.General.Interfaces;
using Clients.General.Settings;
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.General.Extensions
{
    public static class RestClientExtensions
    {
        public static RestResponse Execute(this RestClient client, RestRequest request, ILogger logger, LoggingSettings settings = null)
            => Logged(client, request, logger, settings, () => client.Execute(request));

        public static RestResponse<T> Execute<T>(this RestClient client, RestRequest request, ILogger logger, LoggingSettings settings = null)
            => Logged(client, request, logger, settings, () => RestClientSyncExtensions.Execute<T>(client, request));

        public static RestResponse<T> CachedExecute<T>(this RestClient client, RestRequest request, ILogger logger, IAppCache appCache,
            TimeSpan expires, string cacheKeyPrefx, LoggingSettings settings = null)
        {
            var key = cacheKeyPrefx ?? BuildCacheKey(client, request);
            if (appCache.TryGetValue<RestResponse<T>>(key, out var cached))
            {
                (logger ?? Log.Logger).Debug("{Method} {Resource}: response taken from cache", request.Method, request.Resource);
                return cached;
            }

            var response = client.Execute<T>(request, logger, settings);
            if (response.IsSuccessful && response.ErrorException == null)
                appCache.Add(key, response, DateTimeOffset.Now.Add(expires));

            return response;
        }

        public static RestResponse SafeExecute(this RestClient client, RestRequest request, ILogger logger, int retryCount, int sleepSeconds)
            => Retried(request, logger, retryCount, sleepSeconds, () => client.Execute(request, logger));

        public static RestResponse<T> SafeExecute<T>(this RestClient client, RestRequest request, ILogger logger, int retryCount, int sleepSeconds)
            => Retried(request, logger, retryCount, sleepSeconds, () => client.Execute<T>(request, logger));

        private static TResponse Retried<TResponse>(RestRequest request, ILogger logger, int retryCount, int sleepSeconds, Func<TResponse> execute)
            where TResponse : RestResponse
        {
            var response = execute();
            for (var retry = 1; retry <= retryCount && IsTransportFailure(response); retry++)
            {
                (logger ?? Log.Logger).Warning("{Method} {Resource} failed ({Status}: {Error}), retry {Retry} of {RetryCount} in {Sleep} s",
                    request.Method, request.Resource, response.ResponseStatus, response.ErrorMessage, retry, retryCount, sleepSeconds);
                if (sleepSeconds > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(sleepSeconds));
                response = execute();
            }

            return response;
        }

        private static bool IsTransportFailure(RestResponse response)
            => response != null && response.StatusCode == 0
               && (response.ResponseStatus == ResponseStatus.Error || response.ResponseStatus == ResponseStatus.TimedOut);

        private static TResponse Logged<TResponse>(RestClient client, RestRequest request, ILogger logger, ILoggingSettings settings, Func<TResponse> execute)
            where TResponse : RestResponse
        {
            logger ??= Log.Logger;
            settings ??= new LoggingSettings();

            if (settings.LoggingFormat == LoggingType.BaseInformation)
                logger.Information("Request {Method} {Resource}", request.Method, request.Resource);

            var stopwatch = Stopwatch.StartNew();
            var response = execute();
            stopwatch.Stop();

            if (response.ErrorException != null || !response.IsSuccessful)
            {
                var level = settings.SentryHandling == HandlingType.Ignore ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Error;
                logger.Write(level, response.ErrorException, "Response {Method} {Uri}: {StatusCode} ({Status}) in {Elapsed} ms, error {Error}, content {Content}",
                    request.Method, response.ResponseUri ?? client.BuildUri(request), (int)response.StatusCode, response.ResponseStatus,
                    stopwatch.ElapsedMilliseconds, response.ErrorMessage, response.Content);
            }
            else if (settings.LoggingFormat == LoggingType.BaseInformation)
                logger.Information("Response {Method} {Resource}: {StatusCode} in {Elapsed} ms",
                    request.Method, request.Resource, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);

            return response;
        }

        private static string DescribeParameters(RestRequest request)
            => string.Join("&", request.Parameters
                .Where(parameter => parameter.Type != ParameterType.HttpHeader)
                .OrderBy(parameter => parameter.Name, StringComparer.Ordinal)
                .Select(parameter => $"{parameter.Name}={Convert.ToString(parameter.Value, CultureInfo.InvariantCulture)}"));

        private static string BuildCacheKey(RestClient client, RestRequest request)
            => $"{request.Method} {client.Options.BaseUrl}{request.Resource}?{DescribeParameters(request)}";
    }
}
