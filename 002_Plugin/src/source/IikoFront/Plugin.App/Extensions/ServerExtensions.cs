/*
 * Keeps the waiter server's JSON config file and a local server in step with the
 * IikoWaiterServerConfig section of the remote plugin configuration. On construction it writes the
 * current section into WaiterServerConfig.json and starts the server if the section is enabled. It
 * then subscribes to configuration changes and ignores any where the section equals its last
 * applied copy. An Enabled change rewrites the file and starts or stops the server. A host or port
 * change rewrites the file and restarts the server. Dispose ends the subscription.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Server.IikoWaiter.Interfaces;
using Serilog;

namespace Plugin.App.Services.IikoWaiter
{
    public class IikoWaiterConfigService : IDisposable
    {
        private readonly IDisposable _changedSubscription;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IPluginIntegrationService _integrationService;
        private readonly IOrderPaymentService _paymentService;
        private readonly IIikoWaiterServer _server;
        private readonly ILogger _logger;
        /// <summary>
        /// Last applied section. After changes it holds a clone, so edits to the published object
        /// cannot alter what IsSame compares against.
        /// </summary>
        private IikoWaiterServerConfig _config;

        public IikoWaiterConfigService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IPluginIntegrationService integrationService,
            IOrderPaymentService paymentService,
            IIikoWaiterServer server,
            ILogger logger)
        {
            _configurationService = configurationService;
            _integrationService = integrationService;
            _paymentService = paymentService;
            _server = server;
            _logger = logger;
            _config = _configurationService.Get().IikoWaiterServerConfig;
            _changedSubscription = _configurationService.Changed.Subscribe(x =>
            {
                if (!IsSame(x.IikoWaiterServerConfig, _config))
                {
                    ConfigChanged(x.IikoWaiterServerConfig);
                }
            });

            // The server starts only if the file was found and written and the section is enabled.
            if (TryChangeIikoWaiterConfig(_config))
            {
                if (_config.Enabled)
                {
                    _server.Start(_config.Host, _config.Port);
                }
            }
        }

        private void ConfigChanged(IikoWaiterServerConfig config)
        {
            if (config.Enabled != _config.Enabled)
            {
                // Here the file-write result is ignored: start or stop happens even if the file
                // could not be updated.
                TryChangeIikoWaiterConfig(config);
                if (config.Enabled)
                {
                    _server.Start(config.Host, config.Port);
                }
                else
                {
                    _server.Stop();
                }
            }

            // When Enabled and host or port change together, both branches run. For example,
            // enabling with a new port writes the file twice, starts the server and then restarts
            // it.
            if (config.Host != _config.Host || config.Port != _config.Port)
            {
                if (TryChangeIikoWaiterConfig(config))
                {
                    if (config.Enabled)
                    {
                        _server.Restart(config.Host, config.Port);
                    }
                }
            }

            _config = Clone(config);
        }

        private bool TryChangeIikoWaiterConfig(IikoWaiterServerConfig config)
        {
            // The file sits next to the configs directory. For configs directory A/B the path is
            // A/WaiterServer/WaiterServerConfig.json, and with no parent the path becomes
            // relative.
            var pathToWaiterServerConfig =
                Path.Combine(
                    new DirectoryInfo(_integrationService.GetConfigsDirectoryPath())?.Parent?.FullName ?? string.Empty,
                    "WaiterServer", "WaiterServerConfig.json");
            if (File.Exists(pathToWaiterServerConfig))
            {
                try
                {
                    var text = File.ReadAllText(pathToWaiterServerConfig);
                    var json = JObject.Parse(text);
                    // Missing Loyalty and ExternalLoyalty objects are created; other keys in the
                    // file are kept.
                    if (json["Loyalty"] == null)
                    {
                        json["Loyalty"] = new JObject();
                    }

                    if (json["Loyalty"]["ExternalLoyalty"] == null)
                    {
                        json["Loyalty"]["ExternalLoyalty"] = new JObject();
                    }

                    json["Loyalty"]["ExternalLoyalty"]["Enabled"] = config.Enabled;
                    json["Loyalty"]["ExternalLoyalty"]["Url"] = $"http://{config.Host}:{config.Port}";
                    // The bonus payment type comes from the payment service, not from the section.
                    json["Loyalty"]["ExternalLoyalty"]["BonusPaymentTypeId"] =
                        _paymentService.GetPointPaymentType().Id.ToString();

                    json["Loyalty"]["ExternalLoyalty"]["DepositPaymentTypeId"] = config.DepositPaymentTypeId.ToString();
                    text = json.ToString();
                    File.WriteAllText(pathToWaiterServerConfig, text);
                    return true;
                }
                catch (Newtonsoft.Json.JsonReaderException e)
                {
                    _logger.Error("Конфиг IikoWaiter был некорректного формата: {ErMsg}", e.Message);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Ошибка при попытке изменить конфиг IikoWaiter", e.Message);
                }
            }
            else
            {
                _logger.Information("Не удалось найти конфигурацию IikoWaiter по пути {Path}", pathToWaiterServerConfig);
            }

            // Returns false when the file is missing or could not be read, parsed or written; each
            // case is only logged.
            return false;
        }

        /// <summary>
        /// Null-safe comparison of exactly the five fields that Clone copies.
        /// </summary>
        private static bool IsSame(IikoWaiterServerConfig a, IikoWaiterServerConfig b)
        {
            if (a == null && b == null)
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            return
                a.Enabled == b.Enabled &&
                a.Host == b.Host &&
                a.Port == b.Port &&
                a.CreateUrlReservationsAutomatically == b.CreateUrlReservationsAutomatically &&
                a.DepositPaymentTypeId == b.DepositPaymentTypeId;
        }

        private static IikoWaiterServerConfig Clone(IikoWaiterServerConfig source)
        {
            return new IikoWaiterServerConfig
            {
                Enabled = source.Enabled,
                Host = source.Host,
                Port = source.Port,
                CreateUrlReservationsAutomatically = source.CreateUrlReservationsAutomatically,
                DepositPaymentTypeId = source.DepositPaymentTypeId
            };
        }

        /// <summary>
        /// Stops reacting to configuration changes; the server itself is not stopped here.
        /// </summary>
        public void Dispose()
        {
            _changedSubscription?.Dispose();
        }
    }
}
