/*
 * Turns a scanned barcode into QuickCheckinData and handles it for an order, possibly navigating
 * to a screen. Both TryHandleAndNavigate overloads report success as a bool; the string overload
 * can be limited to navigation with tryNavigateOnly.
 */
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces;

public interface IQuickCheckinService
{
    QuickCheckinData ConvertFromBarcode(string scanValue);

    bool TryHandleAndNavigate(
        QuickCheckinData quickCheckin,
        IOrder order,
        IViewManager viewManager,
        IOperationService operationService = null,
        IScreen screen = null);

    bool TryHandleAndNavigate(
        string scanValue,
        IOrder order,
        IViewManager viewManager,
        IOperationService operationService = null,
        IScreen screen = null,
        bool tryNavigateOnly = false);
}
