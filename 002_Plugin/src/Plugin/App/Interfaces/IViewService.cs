/*
 * Opens loyalty and guest check-in UI in one of two ways. It either navigates an IScreen router
 * and returns the new IRoutableViewModel, or it shows a dialog through the IViewManager.
 * ShowOrNavigateToLoyalty takes both a screen and a view manager, and the loyalty methods accept
 * an optional nullable offlineMode. It also shows the configurator and an offline retry dialog
 * that returns the user's answer as a bool.
 */
using Plugin.App.Models;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

public interface IViewService
{
    IRoutableViewModel NavigateToGuestCheckin(IScreen screen, IViewManager viewManager, IOperationService operationService,
        IOrder order);
    IRoutableViewModel NavigateToLoyalty(IScreen screen, IViewManager viewManager, IOperationService operationService,
        IOrder order, WindowOptions windowOptions = default, bool? offlineMode = null);

    void ShowGuestCheckinDialog(IViewManager viewManager, IOperationService operationService,
        IOrder order);

    void ShowLoyaltyDialog(IViewManager viewManager, IOperationService operationService, IOrder order,
        WindowOptions windowOptions = default, bool? offlineMode = null);

    void ShowSailPlayConfigurator(IViewManager viewManager);
    void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager,
        IOperationService operationService, WindowOptions windowOptions = default, bool? offlineMode = null);
    bool ShowOfflineRetryDialog();
}
