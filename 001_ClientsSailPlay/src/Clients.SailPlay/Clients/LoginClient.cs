/*
 * Gets a SailPlay login response for the configured store department. Login checks the config
 * first, then builds a form-encoded POST. It creates a RestClient through TryGetClient and runs
 * the request through CachedExecute, passing a 12-hour span and a key built from the credentials.
 * Every outcome, including a missing client or a thrown exception, passes through
 * SailPlayAvailabilityClassifier, so network-type failures come back as
 * SailPlayNotAvailableException responses. Failed answers also clear the entry under the login
 * key.
 */
using System;
using System.Net;
using System.Security.Authentication;

using Clients.General.Enums;
using Clients.General.Extensions;
using Clients.General.Settings;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Helpers;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.RequestBody;
using Clients.SailPlay.ResponceContent;

using LazyCache;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

using Serilog;
// ReSharper disable AssignNullToNotNullAttribute

namespace Clients.SailPlay.Clients;

public class LoginClient : ILoginClient
{
    /// <summary>
    /// Путь для авторизации
    /// </summary>
    private const string UriPathForLogin = "api/v2/login/";

    private readonly Func<SailPlayConfig> _configFactory;
    /// <summary>
    /// A single options object is shared by every client this instance creates, and TryGetClient
    /// overwrites its BaseUrl on each call.
    /// </summary>
    private readonly RestClientOptions _clientOptions;
    private ILogger Logger { get; }

    private IAppCache AppCache { get; }

    /// <summary>
    /// Each read calls the factory again, so every use inside Login sees the configuration as it is
    /// at that moment.
    /// </summary>
    private SailPlayConfig Config => _configFactory.Invoke();

    public LoginClient(Func<SailPlayConfig> configFactory, ILogger logger, IAppCache appCache)
    {
        _configFactory = configFactory;
        Logger = logger;
        AppCache = appCache;
        // This is a static, process-wide ServicePointManager setting, and it is assigned again
        // each time an instance is built.
        ServicePointManager.UseNagleAlgorithm = false;
        // MaxTimeout comes to 30000 ms, and at most one redirect is followed.
        _clientOptions = new RestClientOptions
        {
            MaxTimeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds,
            FollowRedirects = true,
            MaxRedirects = 1
        };
    }

    /// <summary>
    /// Возвращает клиент для авторизации на Sailplay
    /// </summary>
    public RestClient TryGetClient()
    {
        var server = Config.Server;
        // Only an absolute URI is accepted. A relative or malformed Server value returns null
        // instead of throwing, and Login later turns that null into a Configuration failure.
        if (!Uri.TryCreate(server, UriKind.Absolute, out var serverUri))
        {
            Logger.Error("Invalid SailPlay URL: {Url}", server);
            return null;
        }

        _clientOptions.BaseUrl = serverUri;
        var client = new RestClient(_clientOptions);
        client.UseNewtonsoftJson();
        return client;
    }

    /// <inheritdoc />
    public RestResponse<LoginResponceContent> Login()
    {
        try
        {
            // This response holds an AuthenticationException with no inner exception, so the
            // classifier finds no network cause and returns it unchanged.
            if (!Config.IsValid())
            {
                var err = new RestResponse<LoginResponceContent>
                {
                    ErrorException = new AuthenticationException("Plugin is not configured"),
                    ErrorMessage = "Plugin is not configured"
                };
                SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref err);
                return err;
            }
            
            var requestBody = new LoginRequestBody(Config.StoreDepartmentId, Config.StoreDepartmentKey, Config.PinCode);

            // The string form of the request body object is sent as the raw form-encoded payload.
            var restRequest =
                new RestRequest(UriPathForLogin, Method.Post)
                    .AddHeader("accept", "application/json")
                    .AddHeader("content-type", "application/x-www-form-urlencoded")
                    .AddParameter("application/x-www-form-urlencoded", requestBody.ToString(), ParameterType.RequestBody);
            // A using declaration on a null client is allowed and simply disposes nothing.
            using var client = TryGetClient();
            RestResponse<LoginResponceContent> answer = client != null
                ? client.CachedExecute<LoginResponceContent>(restRequest, Logger, AppCache,
                    TimeSpan.FromHours(12), GetLoginKey(),
                    new LoggingSettings { SentryHandling = HandlingType.Ignore })
                : null;

            // A null answer is replaced here with a Configuration failure. Its message reads
            // "Configuration problem. " because there is no earlier ErrorMessage.
            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref answer);

            if (answer == null || answer.Data?.Status == ResponceStatus.Error || !answer.IsSuccessStatusCode)
            {
                // Removes whatever is cached under the login key when the answer is missing,
                // reports an error status in its data, or has a non-success HTTP status.
                AppCache.Remove(GetLoginKey());
            }

            return answer;
        } 
        catch (Exception exception)
        {
            Logger.Error(exception, "Authorization request failed with error: {ErrorMessage}", exception.Message);
            var err = new RestResponse<LoginResponceContent>
            {
                ErrorException = exception,
                ErrorMessage = exception.Message
            };
            SailPlayAvailabilityClassifier.ProcessAvailabilityState(ref err);
            return err;
        }
    }

    /// <summary>
    /// Возвращает строку-ключ для кеша запроса
    /// </summary>
    private string GetLoginKey()
    {
        // Joins department id, department key and pin code with hyphens; for example, id 7, key k
        // and pin 1 give login-7-k-1. A change in any credential therefore uses a different cache
        // entry.
        return "login-" + Config.StoreDepartmentId + "-" + Config.StoreDepartmentKey + "-" + Config.PinCode ;
    }
}
