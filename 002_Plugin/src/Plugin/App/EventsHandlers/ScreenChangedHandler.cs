/*
 * Reacts to two front-end notifications for as long as the handler lives. On every screen change
 * it caches the screen's type name. When the plugin is enabled and the new screen is the order
 * edit screen, it also removes the loyalty discount from the current order. Before the payment
 * screen opens, it first checks that the loyalty calc is reachable, letting the user retry or
 * continue offline, and then writes loyalty payments into the order, with retries the user
 * confirms. Both subscriptions share one CompositeDisposable, which Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using System.Runtime.Remoting;
using Autofac;
using FluentValidation;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers;

[Precreation]
public sealed class ScreenChangedHandler : IEventsHandler, IDisposable
{
    private readonly ILogger _logger;
    private readonly IAppCache _appCache;
    private readonly ILifetimeScope _scope;
    private readonly IViewService _viewService;
    private readonly IDialogService _dialogService;
    private readonly IOperationService _operations;
    private readonly IExternalDataService _externalDataService;
    private readonly INotificationService _notificationService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

    private readonly IOrderDiscountService _orderDiscountService;
    private readonly CompositeDisposable _subscription = new();

    /// <summary>
    /// Every dependency is resolved eagerly and the scope is kept for LoyaltyService; subscribing
    /// last means any notification already finds all fields assigned.
    /// </summary>
    public ScreenChangedHandler(ILifetimeScope lifetimeScope)
    {
        // AutoFac
        _operations = lifetimeScope.Resolve<IOperationService>();
        _viewService = lifetimeScope.Resolve<IViewService>();
        _notificationService = lifetimeScope.Resolve<INotificationService>();
        _orderDiscountService = lifetimeScope.Resolve<IOrderDiscountService>();
        _externalDataService = lifetimeScope.Resolve<IExternalDataService>();
        _dialogService = lifetimeScope.Resolve<IDialogService>();
        _configurationService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();
        _logger = lifetimeScope.Resolve<ILogger>();
        _appCache = lifetimeScope.Resolve<IAppCache>();
        _scope = lifetimeScope;

        _notificationService.NavigatingToPaymentScreen
            .Subscribe(OnNavigatingToPaymentScreen)
            .DisposeWith(_subscription);


        _notificationService.ScreenChanged
            .Subscribe(OnScreenChanged)
            .DisposeWith(_subscription);
    }

    /// <summary>
    /// Resolved from the kept scope on each access; whether that yields one shared instance depends
    /// on its registration.
    /// </summary>
    private ILoyaltySailPlayService LoyaltyService => _scope.Resolve<ILoyaltySailPlayService>();

    private void OnScreenChanged(IScreen screen)
    {
        var screenName = screen.GetType().Name;

        // Cached before the disabled check, so the stored screen name stays current even while the
        // plugin is disabled.
        _appCache.Add(Constants.IikoCurrentScreenKey, screenName);
        _logger.Debug("Current Screen: {0}", screenName);

        if (_configurationService.Get().PluginDisabled)
        {
            return;
        }

        // Only the order edit screen triggers work; TryEditCurrentOrder hands
        // OnOpenOrderEditScreen the order and operation service used to delete the discount.
        if (screen is IOrderEditScreen)
        {
            _operations.TryEditCurrentOrder(OnOpenOrderEditScreen);
        }
    }

    private void OnOpenOrderEditScreen((IOrder order, IOperationService operationService, IViewManager) args)
    {
        _orderDiscountService.DeleteDiscount(args.order, args.operationService);
    }

    private void OnNavigatingToPaymentScreen(
        (IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager,
            INavigatingToPaymentScreenOperationContext context) arg)
    {
        // Set before the disabled check, so the progress message appears even when the plugin then
        // does nothing.
        arg.viewManager.SafeChangeProgressBarMessage("Обработка плагином лояльности.", _logger);

        if (_configurationService.Get().PluginDisabled)
        {
            return;
        }

        try
        {
            _logger.Information(
                "Старт обработки NavigatingToPaymentScreen для заказа {Type} {OrderNumber}:{OrderId}. Сумма {ResultSum}, статус {Status}",
                arg.order is IDeliveryOrder ? "доставки" : "зала", 
                arg.order.Number, arg.order.Id,
                arg.order.ResultSum, arg.order.Status);

            // When the user chooses to continue offline, the method returns here and loyalty
            // payments are not written into the order.
            if (!TryEnsureOrderOnlineMode(arg.order))
            {
                _logger.Information(
                    "Завершена обработка NavigatingToPaymentScreen в офлайн сценарии для заказа {OrderNumber}:{OrderId}",
                    arg.order.Number, arg.order.Id);
                return;
            }

            // Повтор обновления скидок: до 25 раз с интервалом 10 мс, если пользователь подтвердил повтор.
            Policy.HandleInner<ArgumentNullException>().WaitAndRetry(25, _ => 10.Milliseconds(),
                    (_, _, _, _) => { })
                .Execute(() =>
                {
                    // An ArgumentNullException from AddOrUpdatePayments shows a yes/no popup. Yes
                    // rethrows it, so the policy waits 10 ms and runs this delegate again; No
                    // swallows it and the delegate ends normally. With 25 retries the delegate can
                    // run 26 times, and a rethrow on the last run leaves the policy to be logged
                    // by the general catch below. Other exceptions are not retried.
                    try
                    {
                        _logger.Debug("Сработала попытка обновления скидок");
                        LoyaltyService.AddOrUpdatePayments(arg.order, arg.operationService);
                    }
                    catch (ArgumentNullException)
                    {
                        if (arg.viewManager.ShowYesNoPopup("Ошибка SAilPlay",
                                "При расчете скидки SailPlay произошла ошибка.\nПовторить расчет?"))
                        {
                            throw;
                        }
                    }
                });

            _logger.Information(
                "Завершена обработка NavigatingToPaymentScreen для заказа {OrderNumber}:{OrderId}",
                arg.order.Number, arg.order.Id);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and rethrown to the caller, while remoting and all other
            // exceptions below are only logged.
            _logger.Warning(
                "Обработка NavigatingToPaymentScreen отменена для заказа {OrderNumber}:{OrderId}",
                arg.order.Number, arg.order.Id);
            throw;
        }
        catch (RemotingException ex)
        {
            _logger?.Error(ex, ex.Message);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, ex.Message);
        }
    }

    /// <summary>
    /// Returns true once a calc request leaves the order online, or false when the user picks
    /// continue after a failure. GetCalc's result is discarded, and only order.IsOffline, read
    /// right after the call, decides. There is no attempt limit: the loop repeats while the user
    /// keeps choosing retry.
    /// </summary>
    private bool TryEnsureOrderOnlineMode(IOrder order)
    {
        var needTryAgain = true;

        _logger.Debug("Проверяем доступен ли калк.");
        while (needTryAgain)
        {
            LoyaltyService.GetCalc(order, canUpdateOfflineMode: true);

            if (order.IsOffline(_externalDataService))
            {
                _logger.Debug("Не удалось получить калк.");
                // The first button is retry, so true loops back for another GetCalc and false ends
                // in offline mode.
                needTryAgain = _dialogService.ShowYesNo("ОШИБКА",
                    "Не удалось выполнить запрос. Для перехода в режим офлайн нажмите 'Продолжить', или повторите попытку нажатием на кнопку 'Повторить'.",
                    "ПОВТОРИТЬ", "ПРОДОЛЖИТЬ");

                if (!needTryAgain)
                {
                    return false;
                }
            }
            else
            {
                _logger.Debug("Калк получен.");
                needTryAgain = false;
            }
        }

        _logger.Debug("Конец проверки.");
        return true;
    }

    #region IDisposable

    public void Dispose()
    {
        _subscription?.Dispose();
        GC.SuppressFinalize(this);
    }

    #endregion
}
