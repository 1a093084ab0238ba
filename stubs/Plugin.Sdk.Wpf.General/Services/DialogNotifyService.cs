// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Services): barcodes scanned while a plug-in dialog is open.
using System;
using System.Reactive.Subjects;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Services
{
    public class DialogNotifyService : IDialogNotifyService
    {
        private readonly Subject<string> _barcodeScanned = new Subject<string>();

        public IObservable<string> BarcodeScanned => _barcodeScanned;

        public void NotifyBarcodeScanned(string barcode)
        {
            _barcodeScanned.OnNext(barcode);
        }
    }
}
