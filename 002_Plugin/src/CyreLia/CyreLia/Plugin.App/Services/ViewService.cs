/*
 * Opens the plugin's WPF screens through the dialog service: a yes/no prompt for going offline,
 * and the guest check-in, loyalty and SailPlay configurator view models, either as modal dialogs
 * or by navigation on a ReactiveUI screen. Arguments reach each view model as Autofac named
 * parameters, so their names must match the view model's constructor parameters.
 */
using System.Windows;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ReactiveUI;

namespace Plugin.App.Services
{
    public class ViewService : IViewService
    {
        private readonly IDialogService _dialogService;

        public ViewService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        /// <summary>
        /// Returns the dialog service's answer. The first button offers switching to offline mode
        /// and the second offers retrying the request.
        /// </summary>
        public bool ShowOfflineRetryDialog()
        {
            return _dialogService.ShowYesNo("ОШИБКА", "Не удалось выполнить запрос. Для перехода в офлайн режим нажмите 'Продолжить', или повторите попытку нажатием на кнопку 'Повторить'", "Продолжить", "Повторить");
        }

        /// <summary>
        /// A null screen opens the loyalty view as a dialog; otherwise the view is navigated to and
        /// the returned view model is discarded. Here offlineMode defaults to false, while
        /// ShowLoyaltyDialog and NavigateToLoyalty default it to null, so a caller that omits it
        /// gets different values depending on which method it calls.
        /// </summary>
        public void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions = default, bool? offlineMode = false)
        {
            if (screen is null)
                ShowLoyaltyDialog(viewManager, operationService, order, windowOptions, offlineMode);
            else
                NavigateToLoyalty(screen, viewManager, operationService, order, windowOptions, offlineMode);
        }

        public void ShowGuestCheckinDialog(IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            // Parameter names come from nameof on this method's parameters. Renaming viewManager,
            // operationService or order therefore changes the name Autofac tries to match in the
            // GuestCheckinViewModel constructor.
            _dialogService.ShowDialog<GuestCheckinViewModel>(ProcessAttachingType.Process, null,
                new NamedParameter(nameof(viewManager), viewManager),
                new NamedParameter(nameof(operationService), operationService),
                new NamedParameter(nameof(order), order)
            );
        }

        public IRoutableViewModel NavigateToGuestCheckin(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            return _dialogService.Navigate<GuestCheckinViewModel>(screen,
                new NamedParameter(nameof(viewManager), viewManager),
                new NamedParameter(nameof(operationService), operationService),
                new NamedParameter(nameof(order), order)
            );
        }

        public void ShowLoyaltyDialog(IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default, bool? offlineMode = default)
        {
            _dialogService.ShowDialog<LoyaltyViewModel>(ProcessAttachingType.Process, null,
                new NamedParameter(nameof(viewManager), viewManager),
                new NamedParameter(nameof(operationService), operationService),
                new NamedParameter(nameof(order), order),
                new NamedParameter(nameof(offlineMode), offlineMode),
                new NamedParameter(nameof(windowOptions), windowOptions)
            );
        }

        /// <summary>
        /// Passes the same five named parameters as ShowLoyaltyDialog, so both entry points build
        /// LoyaltyViewModel with identical arguments.
        /// </summary>
        public IRoutableViewModel NavigateToLoyalty(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions = default, bool? offlineMode = default)
        {
            return _dialogService.Navigate<LoyaltyViewModel>(screen,
                new NamedParameter(nameof(viewManager), viewManager),
                new NamedParameter(nameof(operationService), operationService),
                new NamedParameter(nameof(order), order),
                new NamedParameter(nameof(offlineMode), offlineMode),
                new NamedParameter(nameof(windowOptions), windowOptions)
            );
        }

        public void ShowSailPlayConfigurator(IViewManager viewManager)
        {
            _dialogService.ShowDialog<SailPlayConfiguratorViewModel>(ProcessAttachingType.Process, null,
                new NamedParameter(nameof(viewManager), viewManager)
            );
        }
    }
}
