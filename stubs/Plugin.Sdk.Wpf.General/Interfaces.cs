// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Interfaces): dialog service and scans received by open dialogs.
using System;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        void ShowDialog<TViewModel>(ProcessAttachingType attachingType = ProcessAttachingType.Process, object owner = null, params Parameter[] parameters)
            where TViewModel : IRoutableViewModel;

        TViewModel Navigate<TViewModel>(IScreen screen, params Parameter[] parameters) where TViewModel : IRoutableViewModel;

        void ShowNotification(string title, string message, string buttonText);

        bool ShowYesNo(string title, string message, string yesText, string noText);
    }

    public interface IDialogNotifyService
    {
        IObservable<string> BarcodeScanned { get; }

        void NotifyBarcodeScanned(string barcode);
    }
}
