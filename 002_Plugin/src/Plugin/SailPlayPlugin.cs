/*
 * Plug-in start class that iikoFront constructs with its operation, notification, integration and
 * view services. The constructor builds one Autofac container from those host services and the
 * plug-in's own services, then publishes it in PluginContext.Container. It creates the types that
 * must exist from the start and hands those that are payment processors to the host. It adds the
 * settings menu button and, unless hidden in the configuration, the SailPlay button on the order
 * edit screen. Brand name, nomenclature and diagnostics are then sent on a background task. Every
 * handle the host returns is collected, and Dispose releases them before the container.
 */
namespace Plugin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Clients.SailPlay.Clients;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.EventsHandlers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Processors;
using Plugin.App.Services;
using Plugin.App.Services.IikoFront;
using Plugin.App.Services.IikoWaiter;
using Plugin.App.Services.SailPlay;
using Plugin.App.Workers;
using Plugin.Sdk.Helpers;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;
using Server.IikoWaiter;
using Server.IikoWaiter.Interfaces;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Services;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Services;

/// <summary>
/// Точка входа плагина SailPlay: собирает контейнер и запускает все части плагина.
/// </summary>
public sealed class SailPlayPlugin : IFrontPlugin
{
    /// <summary>
    /// Owns every SingleInstance service created during the plug-in's life; disposing it in Dispose
    /// tears those services down.
    /// </summary>
    private readonly IContainer _container;
    /// <summary>
    /// Registration handles returned by the host (payment systems, buttons). Disposing them removes
    /// the plug-in's hooks from iikoFront.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();

    public SailPlayPlugin(IOperationService operationService, INotificationService notificationService, IPluginIntegrationService integrationService, IViewManager viewManager)
    {
        // Console-only Serilog logger, created before the container so the configuration service
        // and the background task can use it too.
        var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        var configurationService = new RemoteConfigurationService<SailPlayPluginConfig>(integrationService, logger);
        // A delegate instead of a value: each call goes back to configurationService.Get(), so
        // services holding it read the account at use time, not once at startup.
        Func<SailPlayConfig> sailPlayConfig = () => configurationService.Get().FirstSailPlayAccount;

        var builder = new ContainerBuilder();
        builder.RegisterInstance(operationService).As<IOperationService>();
        builder.RegisterInstance(notificationService).As<INotificationService>();
        builder.RegisterInstance(integrationService).As<IPluginIntegrationService>();
        builder.RegisterInstance(viewManager).As<IViewManager>();
        builder.RegisterInstance(logger).As<ILogger>();
        // One in-memory LazyCache shared by every service that takes IAppCache, LoginClient
        // included.
        builder.RegisterInstance(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())))).As<IAppCache>();
        builder.RegisterInstance(configurationService);
        builder.RegisterInstance(sailPlayConfig);
        builder.RegisterType<GeneralConstantsService>().As<IGeneralConstantsService>().SingleInstance();
        // The credentials come from authenticating with the PIN from IGeneralConstantsService.
        // Being SingleInstance, this happens once, on the first resolve of ICredentials, and every
        // later resolve gets the same object.
        builder.Register(c => operationService.AuthenticateByPin(c.Resolve<IGeneralConstantsService>().IikoUserPin)).As<ICredentials>().SingleInstance();

        // Not SingleInstance: each resolve builds a new LoginClient. A caller can pass a
        // NamedParameter called "sailPlayConfig" holding a SailPlayConfig, and that client then
        // uses that account. Example: Resolve<ILoginClient>(new NamedParameter("sailPlayConfig",
        // cfg)) logs in with cfg. Without the parameter, or with a value of another type, it falls
        // back to the shared configuration delegate.
        builder.Register((c, p) =>
        {
            var config = p.OfType<NamedParameter>().FirstOrDefault(x => x.Name == "sailPlayConfig")?.Value as SailPlayConfig;
            return new LoginClient(config != null ? () => config : sailPlayConfig, c.Resolve<ILogger>(), c.Resolve<IAppCache>());
        }).As<ILoginClient>();
        builder.RegisterType<UserClient>().As<IUserClient>().SingleInstance();
        builder.RegisterType<PurchaseClient>().As<IPurchaseClient>().SingleInstance();
        builder.RegisterType<PromocodeClient>().As<IPromocodeClient>().SingleInstance();
        builder.RegisterType<BasketClient>().As<IBasketClient>().SingleInstance();

        builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
        builder.RegisterType<AssortmentService>().As<IAssortmentService>().SingleInstance();
        builder.RegisterType<TerminalServiceConfiguration>().As<ITerminalServiceConfiguration>().SingleInstance();
        builder.RegisterType<DiagnosticItemProcessingService>().As<IDiagnosticItemProcessingService>().SingleInstance();
        builder.RegisterType<IikoWaiterServer>().As<IIikoWaiterServer>().SingleInstance();
        builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
        builder.RegisterType<DialogNotifyService>().As<IDialogNotifyService>().SingleInstance();

        builder.RegisterType<ViewService>().As<IViewService>().SingleInstance();
        builder.RegisterType<ValidateService>().As<IValidateService>().SingleInstance();
        builder.RegisterType<DiagnosticService>().As<IDiagnosticService>().SingleInstance();
        builder.RegisterType<CpqrHandleService>().As<ICpqrHandleService>().SingleInstance();
        builder.RegisterType<OrderUserService>().As<IOrderUserService>().SingleInstance();
        builder.RegisterType<OrderPaymentService>().As<IOrderPaymentService>().SingleInstance();
        builder.RegisterType<OrderPromocodeService>().As<IOrderPromocodeService>().SingleInstance();
        builder.RegisterType<OrderDiscountService>().As<IOrderDiscountService>().SingleInstance();
        builder.RegisterType<OrderSplitService>().As<IOrderSplitService>().SingleInstance();
        builder.RegisterType<SailPlayUserService>().As<ISailPlayUserService>().SingleInstance();
        builder.RegisterType<SailPlayAttributesService>().As<ISailPlayAttributesService>().SingleInstance();
        builder.RegisterType<SailPlayBasketService>().As<ISailPlayBasketService>().SingleInstance();
        builder.RegisterType<DeliveryOrderCheckinService>().As<IDeliveryOrderCheckinService>().SingleInstance();
        builder.RegisterType<LoyaltySailPlayService>().As<ILoyaltySailPlayService>().SingleInstance();
        builder.RegisterType<QuickCheckinService>().As<IQuickCheckinService>().AsSelf().SingleInstance();
        builder.RegisterType<IikoWaiterIntegrationService>().As<IIikoWaiterIntegrationService>().SingleInstance();
        builder.RegisterType<IikoWaiterConfigService>().AsSelf().SingleInstance();
        builder.RegisterType<SailPlayOrderSenderService>().AsSelf().SingleInstance();

        // Each type the helper returns from this assembly is registered as a singleton under its
        // own type. The same list is walked again after Build to create them.
        var precreationTypes = PrecreationHelper.GetPrecreationTypes(typeof(SailPlayPlugin).Assembly);
        foreach (var type in precreationTypes)
        {
            builder.RegisterType(type).AsSelf().SingleInstance();
        }

        _container = builder.Build();
        // Set right after Build, so code reaching the container through PluginContext can resolve
        // services from here on, including during the resolves below.
        PluginContext.Container = _container;

        foreach (var type in precreationTypes)
        {
            // Resolving creates the singleton now, not on first use. Only instances that implement
            // IPaymentProcessor are registered with the host, and their handles are kept for
            // Dispose.
            var instance = _container.Resolve(type);
            if (instance is IPaymentProcessor paymentProcessor)
            {
                _subscriptions.Add(operationService.RegisterPaymentSystem(paymentProcessor));
            }
        }

        // Resolved only to run their constructors at startup. The instances themselves are
        // discarded here but live on as singletons in the container.
        _container.Resolve<IQuickCheckinService>();
        _container.Resolve<IikoWaiterConfigService>();
        _container.Resolve<SailPlayOrderSenderService>();

        var viewService = _container.Resolve<IViewService>();
        var orderUserService = _container.Resolve<IOrderUserService>();
        // The plugins-menu button opens the configurator, passing the view model that iikoFront
        // gives the callback.
        _subscriptions.Add(integrationService.AddButtonToPluginsMenu("Настройки SailPlay", x => viewService.ShowSailPlayConfigurator(x.vm)));
        // Read once at startup: the button is either added or not here. A later change to
        // HideLoyaltyButton takes effect only after the plug-in is restarted.
        if (!configurationService.Get().HideLoyaltyButton)
        {
            _subscriptions.Add(integrationService.AddButtonOnOrderEditScreen("SailPlay", x =>
            {
                // An order that already has a guest opens the loyalty dialog; one without a guest
                // opens the check-in dialog first.
                if (orderUserService.OrderHasClient(x.order, x.os))
                    viewService.ShowLoyaltyDialog(x.vm, x.os, x.order);
                else
                    viewService.ShowGuestCheckinDialog(x.vm, x.os, x.order);
            }));
        }

        // Fire-and-forget, so the constructor and iikoFront's start are not held up by network
        // calls. Because nothing awaits the task, failures are caught and logged here. The steps
        // run in order, and an exception in one skips the ones after it.
        Task.Run(() =>
        {
            try
            {
                var basketService = _container.Resolve<ISailPlayBasketService>();
                basketService.UpdateBrandName();
                basketService.SendNomenclature();
                _container.Resolve<IDiagnosticService>().GetDiagnosticItems();
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Ошибка фонового запуска плагина SailPlay: {ErrorMessage}", exception.Message);
            }
        });

        logger.Information("Плагин SailPlay запущен, версия {Version}", GeneralConstantsService.Version);
    }

    public void Dispose()
    {
        // Host handles go first, so iikoFront stops calling into the plug-in before the container
        // disposes the services those calls would use.
        _subscriptions.ForEach(x => x.Dispose());
        _container.Dispose();
    }
}
