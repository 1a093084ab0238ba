/*
 * Runs five plugin health checks in a fixed order and returns them as diagnostic items. Each
 * private check builds its own item with a key, a success flag, a description and a UTC execution
 * time. GetDiagnosticItems then stamps every item with a fresh Id, the terminal's device GUID and
 * the component key, and hands it to the item processing service before returning the list. Two
 * checks look up payment types and one authenticates the plugin user by PIN. The last two call the
 * SailPlay server, first for reachability and then to compare logins with the injected login
 * client.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Clients.SailPlay.Interfaces;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using RestSharp;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services
{
    public class DiagnosticService : IDiagnosticService
    {
        private readonly IOperationService _operationService;
        private readonly IGeneralConstantsService _constantsService;
        private readonly IOrderPaymentService _orderPaymentService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ITerminalServiceConfiguration _terminalServiceConfiguration;
        private readonly IDiagnosticItemProcessingService _diagnosticItemProcessingService;
        /// <summary>
        /// Login client built at startup; CheckTokenAccess compares its Login status with that of a
        /// client freshly resolved from the loaded configuration.
        /// </summary>
        private readonly ILoginClient _loginClient;

        public DiagnosticService(IOperationService operationService,
            IGeneralConstantsService constantsService,
            IOrderPaymentService orderPaymentService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ITerminalServiceConfiguration terminalServiceConfiguration,
            IDiagnosticItemProcessingService diagnosticItemProcessingService,
            ILoginClient loginClient)
        {
            _operationService = operationService;
            _constantsService = constantsService;
            _orderPaymentService = orderPaymentService;
            _configurationService = configurationService;
            _terminalServiceConfiguration = terminalServiceConfiguration;
            _diagnosticItemProcessingService = diagnosticItemProcessingService;
            _loginClient = loginClient;
        }

        /// <summary>
        /// The list initializer runs the checks one after another. CheckTokenAccess has no catch,
        /// so an exception from it ends the call before any item is stamped or processed.
        /// CheckHostAccess and CheckPluginUser catch their own exceptions.
        /// </summary>
        public IEnumerable<DiagnosticItem> GetDiagnosticItems()
        {
            var result = new List<DiagnosticItem>
            {
                CheckDiscountPaymentType(),
                CheckPointPaymentType(),
                CheckPluginUser(),
                CheckHostAccess(),
                CheckTokenAccess()
            };

            // Stamping happens only after every check has run, so each call gives every item a new
            // Id, and the same objects passed to AcceptModel are returned to the caller.
            foreach (var diagnosticItem in result)
            {
                diagnosticItem.Id = Guid.NewGuid();
                diagnosticItem.TerminalId = _terminalServiceConfiguration.DeviceGuid;
                diagnosticItem.ComponentKey = _constantsService.ComponentKey;
                _diagnosticItemProcessingService.AcceptModel(diagnosticItem);
            }

            return result;
        }

        /// <summary>
        /// Success starts true and flips only on a missing response or an exception, so any HTTP
        /// status, even 404 or 500, counts as reachable.
        /// </summary>
        private DiagnosticItem CheckHostAccess()
        {
            const string diagnosticKey = "host_access";
            var diagnosticItem = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };

            try
            {
                // A missing first account or an unusable server address throws here and is
                // reported with the exception message.
                using var restClient = new RestClient(_configurationService.Get().FirstSailPlayAccount.Server);
                var request = new RestRequest("/", Method.Get);
                var response = restClient.Execute(request);
                // RestSharp reports StatusCode 0 when no HTTP response arrived at all, for example
                // on a connection failure.
                if (response.StatusCode == 0)
                {
                    diagnosticItem.Success = false;
                    diagnosticItem.Description = "Хост SailPlay недоступен, проверьте доступ к сети интернет.";
                }
            }
            catch (Exception e)
            {
                diagnosticItem.Success = false;
                diagnosticItem.Description = e.Message;
            }

            return diagnosticItem;
        }

        /// <summary>
        /// Resolves a login client for the first account of the freshly loaded configuration,
        /// passing it as the sailPlayConfig constructor parameter. No response gives a "service did
        /// not answer" item and a non-success HTTP status gives a generic error item; only on
        /// success is the result compared with the startup client's login.
        /// </summary>
        private DiagnosticItem CheckTokenAccess()
        {
            const string diagnosticKey = "config_validation";
            var config = _configurationService.Load();

            var loginClient = PluginContext.Container.Resolve<ILoginClient>(new Autofac.NamedParameter("sailPlayConfig", config.FirstSailPlayAccount));

            var diagnosticItem = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };

            var loginResult = loginClient.Login();

            if (loginResult.StatusCode == 0)
            {
                diagnosticItem = new DiagnosticItem
                {
                    Description = "Не удалось валидировать конфиг. Сервис не ответил.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else if (!loginResult.IsSuccessStatusCode)
            {
                diagnosticItem = new DiagnosticItem
                {
                    Description = "Система SailPlay ответила ошибкой.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else
            {
                var commonLoginResult = loginResult?.Data?.Status;
                var currentLoginResult = _loginClient.Login()?.Data?.Status;

                // Example: the fresh client logs in with Ok, but the startup client returns a
                // different Status, or null when its result or data is missing. The item then
                // reports a changed configuration that needs a front restart, and this takes
                // priority over the Ok check.
                if (commonLoginResult != currentLoginResult)
                {
                    diagnosticItem = new DiagnosticItem
                    {
                        Description = "Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения.",
                        Success = false,
                        DiagnosticKey = diagnosticKey,
                        ExecutionTime = DateTimeOffset.UtcNow
                    };
                }
                else if (loginResult.Data?.Status != Clients.SailPlay.Enums.ResponceStatus.Ok)
                {
                    diagnosticItem = new DiagnosticItem
                    {
                        Description = loginResult.Data?.Message ?? "Система SailPlay ответила ошибкой.",
                        Success = false,
                        DiagnosticKey = diagnosticKey,
                        ExecutionTime = DateTimeOffset.UtcNow
                    };
                }
            }

            return diagnosticItem;
        }

        /// <summary>
        /// Fails only when the discount payment type comes back null; the success item leaves
        /// Description unset.
        /// </summary>
        private DiagnosticItem CheckDiscountPaymentType()
        {
            const string diagnosticKey = "discount_payment_type";
            var discountPaymentType = _orderPaymentService.GetDiscountPaymentType();

            if (discountPaymentType is not null)
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };

            return new DiagnosticItem
            {
                Description = "Тип оплаты не создан.",
                Success = false,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Same rule as the discount check, applied to the points payment type. Both failures share
        /// one message and differ only by DiagnosticKey.
        /// </summary>
        private DiagnosticItem CheckPointPaymentType()
        {
            const string diagnosticKey = "point_payment_type";
            var pointPaymentType = _orderPaymentService.GetPointPaymentType();

            if (pointPaymentType is not null)
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };

            return new DiagnosticItem
            {
                Description = "Тип оплаты не создан.",
                Success = false,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Passes when authenticating with the configured plugin PIN does not throw. Any exception
        /// becomes the same "user not found" item, and its details are dropped.
        /// </summary>
        private DiagnosticItem CheckPluginUser()
        {
            const string diagnosticKey = "plugin_user";

            try
            {
                var iikoUserPin = _constantsService.IikoUserPin;
                _operationService.AuthenticateByPin(iikoUserPin);

                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            catch (Exception)
            {
                return new DiagnosticItem
                {
                    Description = "Не найден пользователь для плагина.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
        }
    }
}
