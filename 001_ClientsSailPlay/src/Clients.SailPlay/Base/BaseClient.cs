/*
 * Base for SailPlay API clients: it lazily builds one RestClient per configured server URL and
 * routes each request through the shared login authenticator and Newtonsoft JSON serialization.
 * Each Execute and SafeExecute overload first checks the configuration. When it is invalid, the
 * overload returns a synthetic "Plugin is not configured" response with no network call. Otherwise
 * it delegates to plain, cached or retrying extension helpers and turns authentication exceptions
 * into error responses. It then passes the response through SailPlayAvailabilityClassifier before
 * returning it. Derived clients build RestRequest objects and call these protected methods.
 */
using System;
using System.Net;
using System.Security.Authentication;
using Clients.General;
using Clients.General.Enums;
using Clients.General.Extensions;
using Clients.General.Settings;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Helpers;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using LazyCache;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace Clients.SailPlay.Base
{
    public abstract class BaseClient
    {
        /// <summary>
        /// These hold the cached client and the server URL it was built for; TryGetClient rebuilds
        /// both when the configured URL changes.
        /// </summary>
        private RestClient _restClient;
        private string _currentServer;
        private readonly ILoginClient _loginClient;
        private readonly Func<SailPlayConfig> _configFactory;
        /// <summary>
        /// Evaluated through the factory on every access, so each call sees the current settings.
        /// </summary>
        public SailPlayConfig Config => _configFactory();

        public ILogger Logger { get; private set; }

        public IAppCache AppCache { get; private set; }

        protected BaseClient(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache)
        {
            _loginClient = loginClient;
            _configFactory = configFactory;
            Logger = logger;
            AppCache = appCache;
            // This is a process-wide static setting, so constructing any client turns Nagle off
            // for the whole application.
            ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>
        /// Returns null, after logging, when the configured server is not an absolute URI; callers
        /// use ?. so their response then becomes null. The URL comparison ignores case, so a change
        /// in letter case alone reuses the existing client.
        /// </summary>
        protected RestClient TryGetClient()
        {
            var url = Config.Server;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var baseUri))
            {
                Logger.Error("Invalid SailPlay URL: {Url}", url);
                return null;
            }

            if (_restClient != null && string.Equals(_currentServer, url, StringComparison.OrdinalIgnoreCase))
            {
                return _restClient;
            }

            _currentServer = url;

            // MaxTimeout is 30 s, i.e. 30000 ms, and at most two redirects are followed.
            // Deserialization failures do not throw, so they show up on the response instead.
            var options = new RestClientOptions
            {
                BaseUrl = baseUri,
                MaxTimeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds,
                FollowRedirects = true,
                MaxRedirects = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true
            };

            // Attaching the authenticator here means every request from this client triggers a
            // login and receives the token parameters.
            _restClient = new RestClient(options)
            {
                Authenticator = new Authenticator(_loginClient, _configFactory, Logger)
            };

            // Newtonsoft serialization is needed so the JsonProperty and StringEnumConverter
            // attributes on the models take effect.
            _restClient.UseNewtonsoftJson();

            return _restClient;
        }

        /// <summary>
        /// When its arguments are null, the cached path defaults to a 15-minute expiry and
        /// BaseInformation logging. The uncached path uses the LoggingType zero value when
        /// loggingType is null. cacheDurationTime is ignored unless withCache is true.
        /// </summary>
        protected RestResponse<TEntity> Execute<TEntity>(RestRequest request, TimeSpan? cacheDurationTime = null, bool withCache = false, LoggingType? loggingType = null)
            where TEntity : class
        {
            RestResponse<TEntity> response;

            if (!Config.IsValid())
            {
                response = new RestResponse<TEntity>
                {
                    ErrorException = new AuthenticationException("Plugin is not configured"),
                    ErrorMessage = "Plugin is not configured"
                };
            }
            else
            {
                try
                {
                    response = withCache ?
                        TryGetClient()?.CachedExecute<TEntity>(
                            request: request,
                            logger: Logger,
                            appCache: AppCache,
                            expires: cacheDurationTime ?? TimeSpan.FromMinutes(15),
                            cacheKeyPrefx: null,
                            settings: new LoggingSettings { LoggingFormat = loggingType ?? LoggingType.BaseInformation }) :
                        TryGetClient()?.Execute<TEntity>(request, Logger, new LoggingSettings { LoggingFormat = loggingType.GetValueOrDefault() });
                }
                catch (AuthenticationException authenticationException)
                {
                    // An authentication failure becomes an error response carrying its message; a
                    // new exception is created, so the original stack trace is not kept on the
                    // response.
                    response = new RestResponse<TEntity>
                    {
                        ErrorException = new AuthenticationException(authenticationException.Message),
                        ErrorMessage = authenticationException.Message
                    };
                }
                catch (Exception exception)
                {
                    response = new RestResponse<TEntity>
                    {
                        ErrorException = exception
                    };
                    // The classifier still sees the failed response before the exception is
                    // rethrown; the caller never receives this response object.
                    SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
                    throw;
                }
            }

            // Runs for every returned response, including the synthetic unconfigured one.
            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
            return response;
        }

        /// <summary>
        /// Follows the same flow as the generic Execute, without caching or logging options.
        /// </summary>
        protected RestResponse Execute(RestRequest request)
        {
            RestResponse response;

            if (!Config.IsValid())
            {
                response = new RestResponse
                {
                    ErrorException = new AuthenticationException("Plugin is not configured"),
                    ErrorMessage = "Plugin is not configured"
                };
            }
            else
            {
                try
                {
                    response = TryGetClient()?.Execute(request, Logger);
                }
                catch (AuthenticationException authenticationException)
                {
                    response = new RestResponse
                    {
                        ErrorException = new AuthenticationException(authenticationException.Message),
                        ErrorMessage = authenticationException.Message
                    };
                }
                catch (Exception exception)
                {
                    response = new RestResponse
                    {
                        ErrorException = exception
                    };
                    SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
                    throw;
                }
            }

            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
            return response;
        }

        /// <summary>
        /// Unlike the other overloads it has no catch, so exceptions from the retrying extension
        /// reach the caller without the classifier running. sleepSeconds is truncated to whole
        /// seconds: 1.9 s becomes 1, and 500 ms becomes 0.
        /// </summary>
        protected RestResponse<TEntity> SafeExecute<TEntity>(RestRequest request, int retryCount, TimeSpan sleepSeconds)
            where TEntity : class
        {
            RestResponse<TEntity> response;
            if (!Config.IsValid())
            {
                response = new RestResponse<TEntity>
                {
                    ErrorException = new AuthenticationException("Plugin is not configured"),
                    ErrorMessage = "Plugin is not configured"
                };
            }
            else
            {
                response = TryGetClient()?.SafeExecute<TEntity>(request, Logger, retryCount, (int)sleepSeconds.TotalSeconds);
            }

            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
            return response;
        }

        /// <summary>
        /// Retrying variant with the same exception handling as Execute; HisTimeout is truncated to
        /// whole seconds the same way, e.g. 2.5 s becomes 2.
        /// </summary>
        protected RestResponse SafeExecute(RestRequest request, int maxTryCount, TimeSpan HisTimeout)
        {
            RestResponse response;
            if (!Config.IsValid())
            {
                response = new RestResponse
                {
                    ErrorException = new AuthenticationException("Plugin is not configured"),
                    ErrorMessage = "Plugin is not configured"
                };
            }
            else
            {
                try
                {
                    response = TryGetClient()?.SafeExecute(request, Logger, maxTryCount, (int)HisTimeout.TotalSeconds);
                }
                catch (AuthenticationException authenticationException)
                {
                    response = new RestResponse
                    {
                        ErrorException = new AuthenticationException(authenticationException.Message),
                        ErrorMessage = authenticationException.Message
                    };
                }
                catch (Exception exception)
                {
                    response = new RestResponse
                    {
                        ErrorException = exception
                    };
                    SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
                    throw;
                }
            }

            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref response);
            return response;
        }
    }
}
