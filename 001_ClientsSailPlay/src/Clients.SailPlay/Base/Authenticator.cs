/*
 * Supplies RestSharp with an authenticator that logs in before a request is sent and attaches the
 * returned token and the configured store department id as request parameters. BaseClient installs
 * it on each RestClient it builds, so each request made through that client first performs a
 * synchronous login via ILoginClient. Configuration is read through a factory on each use, so
 * changed settings apply without rebuilding anything.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using Clients.General.Extensions;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Extensions;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;

namespace Clients.SailPlay.Base
{
    internal class Authenticator : IAuthenticator
    {
        private const string NameParamStoreDepId = "store_department_id";
        private const string NameParamToken = "token";
        private readonly Func<SailPlayConfig> _configFactory;

        public ILoginClient LoginClient { get; }
        public ILogger Logger { get; }
        /// <summary>
        /// Invokes the factory on every access, so the store department id reflects the current
        /// configuration rather than a snapshot.
        /// </summary>
        private SailPlayConfig Config => _configFactory();

        public Authenticator(ILoginClient loginClient, Func<SailPlayConfig> configFactory, ILogger logger)
        {
            LoginClient = loginClient;
            _configFactory = configFactory;
            Logger = logger;
        }

        /// <summary>
        /// Any failure is logged and returned as a faulted ValueTask instead of being thrown
        /// synchronously, so it surfaces where the task is awaited. Failures include a transport
        /// error, a missing body, an error status or a blank token. A null login response falls
        /// through to the empty-response check.
        /// </summary>
        public ValueTask Authenticate(RestClient client, RestRequest request)
        {
            try
            {
                var loginResponse = LoginClient.Login();
                var loginResponseContent = loginResponse?.Data;

                if (loginResponse?.ErrorException != null)
                {
                    throw loginResponse.ErrorException;
                }

                if (loginResponseContent == null)
                {
                    throw new AuthenticationException("An empty response was received.");
                }

                if (loginResponseContent.Status != ResponceStatus.Ok)
                {
                    throw new AuthenticationException($"The service reported with an error: {loginResponse.Content}.");
                }

                if (string.IsNullOrWhiteSpace(loginResponseContent.Token))
                {
                    throw new AuthenticationException($"Empty token received: {loginResponse.Content}.");
                }

                // AddOrUpdateParameter replaces a parameter with the same name, so a repeated
                // request does not carry two tokens.
                request?.AddOrUpdateParameter(NameParamToken, loginResponseContent?.Token)
                    .AddOrUpdateParameter(NameParamStoreDepId, Config.StoreDepartmentId);

                return new ValueTask();
            }
            catch (Exception exception)
            {
                Logger.WriteExceptionToLog(exception, $"Authentication failed: {exception.Message}");
                return new ValueTask(Task.FromException(exception));
            }
        }
    }
}
