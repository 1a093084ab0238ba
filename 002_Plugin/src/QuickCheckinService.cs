/*
 * Handles loyalty quick check-in QR codes, which arrive from barcodes scanned while an order is
 * being edited or from an external check-in operation. Scans from order editing go through
 * OnBarcodeScanned, which applies the configured scan rule, ignores a repeat of the last handled
 * code within two seconds, and hands the value to TryHandleAndNavigate. The external operation
 * only parses the code and answers whether it carries a CPQR payload. Parsing strips an
 * "oneprice:" prefix and deserializes the rest as JSON into QuickCheckinData. A code with a guest
 * adds that guest to the order, applies any promocode, runs CPQR handling and opens the loyalty
 * view; a code with only a promocode just applies it.
 */
using System;
using System.Reactive.Disposables;
using Clients.SailPlay.Models;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Services.SailPlay
{
    public sealed class QuickCheckinService : IQuickCheckinService, IDisposable
    {
        /// <summary>
        /// Holds the barcode subscription and the external operation registration made in the
        /// constructor, so that Dispose releases both together.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IViewService _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOperationService _operationService;
        private readonly IValidateService _validateService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IExternalDataService _externalDataService;
        private readonly IDialogService _dialogService;
        private readonly INotificationService _notificationService;
        private readonly ICredentials _credentials;
        private readonly ILogger _logger;
        private readonly ICpqrHandleService _cpqrHandleService;

        /// <summary>
        /// Reused for every loyalty view opened after a successful guest check-in.
        /// </summary>
        private readonly WindowOptions _windowOptions;

        /// <summary>
        /// The scan value, after the scan rule, of the last scan that was handled successfully;
        /// together with _lastScan it suppresses a repeat within two seconds. Failed scans never
        /// update it, so they are never deduplicated.
        /// </summary>
        private string _lastBarcode = string.Empty;
        /// <summary>
        /// Starts at MinValue so the very first scan can never fall inside the two-second window;
        /// it is compared against UtcNow.
        /// </summary>
        private DateTime _lastScan = DateTime.MinValue;

        public QuickCheckinService(
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            IViewService viewService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IValidateService validateService,
            IOrderPromocodeService promocodeService,
            IExternalDataService externalDataService,
            IDialogService dialogService,
            INotificationService notificationService,
            ICredentials credentials,
            ILogger logger,
            ICpqrHandleService cpqrHandleService)
        {
            _configurationService = configurationService;
            _notificationService = notificationService;
            _externalDataService = externalDataService;
            _viewService = viewService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _validateService = validateService;
            _promocodeService = promocodeService;
            _dialogService = dialogService;
            _credentials = credentials;
            _logger = logger;
            _cpqrHandleService = cpqrHandleService;

            _windowOptions = new WindowOptions { OpenKind = OpenKind.WithoutActionChoice };

            _disposables = new CompositeDisposable();

            // Every barcode scanned during order editing is routed to OnBarcodeScanned until this
            // subscription is disposed.
            _disposables.Add(_notificationService.OrderEditBarcodeScanned
                .Subscribe(OnBarcodeScanned));

            _disposables.Add(RegisterCheckinOperation());
        }

        private IDisposable RegisterCheckinOperation()
        {
            // The handler receives the deserialized request together with the login, restaurant id
            // and session id, and its bool result becomes the operation's answer.
            return _operationService.RegisterExternalOperation<ExternalCheckinOperationRequest, bool>("YandexQuickPay",
                "LoyaltyCheckIn", TryHandleQuickCheckin, _logger, true);
        }

        private bool TryHandleQuickCheckin(
            (ExternalCheckinOperationRequest request, string login, int restaurantId, Guid sessionId) tuple)
        {
            // The ready flag is requested before parsing, so the attempt is made even when the
            // scan later proves invalid.
            ReadyToYaPayHelper.TrySetReadyToYaPay(tuple.request.OrderId, _operationService, _externalDataService,
                true);
            
            try
            {
                var checkinData = ConvertFromBarcode(tuple.request.ScanValue);

                // Succeeds only when a CPQR payload exists, which ConvertFromBarcode sets only
                // when text preceded "oneprice:". A plain JSON code yields false, and no guest is
                // added on this path.
                if (checkinData != null && !string.IsNullOrEmpty(checkinData.CpqrPayload))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при чекине {@Request}", tuple.request);
                return false;
            }
        }

        public QuickCheckinData ConvertFromBarcode(string scanValue)
        {
            try
            {
                var originalScan = scanValue;

                // Example: for "abc:oneprice:{...}" prefixIndex is 4 and only "{...}" is parsed. A
                // scan that starts with the prefix gives 0, and a scan without it gives -1 and is
                // parsed whole. A null scan throws and is caught below.
                int prefixIndex = scanValue.IndexOf("oneprice:", StringComparison.Ordinal);

                if (prefixIndex >= 0)
                {
                    scanValue = scanValue.Substring(prefixIndex + "oneprice:".Length);
                }

                _logger.Information("[QC] OnePrice QR scanned: {@QR}", scanValue);

                QuickCheckinData checkinData;

                try
                {
                    checkinData = JsonConvert.DeserializeObject<QuickCheckinData>(scanValue);
                }
                catch (JsonException ex) when (prefixIndex > 0 && scanValue.Contains(","))
                {
                    // This fallback runs only when text preceded the prefix and the remainder
                    // contains a comma; it parses just the part before the first comma. If that
                    // also fails, the outer catch returns null.
                    checkinData = JsonConvert.DeserializeObject<QuickCheckinData>(
                        scanValue.Substring(0, scanValue.IndexOf(',')));
                }
                
                // The check is > 0 rather than >= 0, so a code that starts with the prefix keeps
                // whatever CpqrPayload the JSON held. A null deserialization result skips this
                // step and is returned as null.
                if (prefixIndex > 0 && checkinData != null)
                {
                    _logger.Information("[QC] Перед перфиксом были данные, код будет запомнен как CPQR");
                    
                    // The whole scan, including the prefix and the text before it, is stored so
                    // that CPQR handling receives the complete code.
                    checkinData.CpqrPayload = originalScan;
                }

                return checkinData;
            }
            catch (Exception e)
            {
                // Every failure ends here and yields null, and callers treat null as an invalid QR
                // code.
                _logger.Error(e, "[QC] Failed to convert scanned OnePrice QR code, ErrorMessage: {ErMsg}", e.Message);

                return null;
            }
        }

        /// <summary>
        /// The validator gate is skipped when tryNavigateOnly is true. The parse result, possibly
        /// null, goes to the overload below, which reports an invalid code.
        /// </summary>
        public bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager,
            IOperationService operationService = null, IScreen screen = null, bool tryNavigateOnly = false)
        {
            // Карта Чека Оплаты перехватывается другими обработчиками
            if (!_validateService.QuickCheckin(scanValue) && !tryNavigateOnly)
            {
                return false;
            }

            var quickCheckin = ConvertFromBarcode(scanValue);

            return TryHandleAndNavigate(quickCheckin, order, viewManager, operationService, screen);
        }

        public bool TryHandleAndNavigate(QuickCheckinData quickCheckin, IOrder order, IViewManager viewManager,
            IOperationService operationService = null, IScreen screen = null)
        {
            operationService = operationService ?? _operationService;

            if (quickCheckin == null)
            {
                operationService.AddWarningMessage("Отсканирован некорректный qr-код");

                return false;
            }

            if (quickCheckin.HasGuest())
            {
                // Yields the id of the guest added to the order, or null when no guest could be
                // found, created or added.
                var guestId = TryAddUser(quickCheckin, operationService, order);

                if (guestId == null)
                {
                    _operationService.AddErrorMessage("Не удалось получить информацию о госте.");

                    return false;
                }

                if (quickCheckin.HasPromocode())
                {
                    // With a guest present the promocode result does not affect the outcome. The
                    // guest's normalized phone is passed along to the promocode check.
                    TryApplyPromocode(quickCheckin.Promocode, order, quickCheckin.GuestInfo.PhoneNumberNormalize);
                }

                if (!string.IsNullOrEmpty(quickCheckin.CpqrPayload))
                {
                    // CPQR handling needs the guest id, so it runs only after the guest has been
                    // added, and the order is flagged ready for Yandex pay just before it.
                    ReadyToYaPayHelper.SetReadyToYaPay(order, _externalDataService, true);
                    
                    _cpqrHandleService.InvokeCpqr(quickCheckin.CpqrPayload, order, guestId.Value);
                }

                // The loyalty view opens for any added guest, even when the promocode failed.
                _viewService.ShowOrNavigateToLoyalty(screen, order, viewManager, operationService, _windowOptions);

                return true;
            }

            // Without a guest, success requires the promocode to apply. A failed promocode returns
            // false, and the only message is the dialog from TryApplyPromocode.
            if (quickCheckin.HasPromocode())
            {
                if (TryApplyPromocode(quickCheckin.Promocode, order))
                {
                    _operationService.AddNotificationMessage($"Промокод {quickCheckin.Promocode} применён");

                    return true;
                }
            }
            else
            {
                operationService.AddWarningMessage("Отсканирован некорректный qr-код");
            }

            return false;
        }

        private bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService,
            IViewManager ViewManager) arg)
        {
            // Shows the plugin's processing message on the progress bar before any checks run.
            arg.ViewManager.SafeChangeProgressBarMessage("Обработка плагином лояльности.", _logger);

            // В 1С iiko лояльность было автоматическое сканирование при редактировании заказа (после добавления в него позиций).
            // Обнаружено, что вместе с окном, возникающим при таком сканировании, могло прийти ещё два баркода, которые
            // открывали ещё по одному новому окну. Это приводило к множественным проблемам, потому что для SailPlay
            // небезопасно быстро открывать один и тот же баркод одновременно.
            // (Если сканировать баркоды вручную, ничего такого не происходит.)
            // Это очень странная ситуация, и причина её нам недоступна. Но мы можем тупо обезопасить себя, отлавливая
            // повторно отсканированное в течение 2 секунд.
            if (arg.ScanValue.UseScanRule(_configurationService.Get()) == _lastBarcode && DateTime.UtcNow - _lastScan < TimeSpan.FromSeconds(2))
            {
                // The comparison uses the transformed value, because _lastBarcode stores the scan
                // after UseScanRule. This check runs before the disabled check. Example: a scan
                // handled at 0 s makes a repeat at 1.5 s be reported as handled and skipped, while
                // a repeat at 2.1 s is processed again.
                _logger.Debug("Скан {Barcode} отработал повторно после открытия окна, он будет проигнорирован.",
                    arg.ScanValue);

                return true;
            }

            // A disabled plugin reports the scan as not handled.
            if (_configurationService.Get().PluginDisabled)
            {
                return false;
            }

            _logger.Information("[QC] iiko barcode scanned: {ScanValue}", arg.ScanValue);

            try
            {
                // The scan rule is applied once here, and the transformed value is both passed on
                // and remembered.
                arg.ScanValue = arg.ScanValue.UseScanRule(_configurationService.Get());

                if (
                    TryHandleAndNavigate(arg.ScanValue, arg.Order, arg.ViewManager, arg.OperationService))
                {
                    // Only successful scans reach this step and start the two-second window.
                    _lastBarcode = arg.ScanValue;
                    _lastScan = DateTime.UtcNow;

                    return true;
                }
            }
            catch (Exception e)
            {
                // Exceptions from parsing, guest lookup or navigation are logged here, and the
                // scan is reported as not handled.
                _logger.Error(e,
                    "[QC] При обработке сценария быстрого чекина для заказа №{Number} произошла ошибка: {Message}",
                    arg.Order.Number, e.Message);
            }

            return false;
        }

        private Guid? TryAddUser(QuickCheckinData quickCheckin, IOperationService operationService, IOrder order)
        {
            UserData userData;
            CheckInType checkInType;

            // A phone number takes precedence over a card code whenever both are present.
            if (!string.IsNullOrEmpty(quickCheckin.GuestInfo.PhoneNumber))
            {
                userData = _sailPlayUserService.GetUserDataByPhone(quickCheckin.GuestInfo.PhoneNumberNormalize, 10, 0,
                    order, true);
                checkInType = CheckInType.Phone;
            }
            else
            {
                userData = _sailPlayUserService.GetUserData(quickCheckin.GuestInfo.CodeNumber, 10, 0);
                checkInType = CheckInType.Card;
            }

            // For offline orders the lookup result above is ignored. A guest identified only by
            // card gets null, and the caller then shows an error.
            if (order.IsOffline(_externalDataService))
            {
                // офлайн гость добавляется только по телефону
                if (checkInType == CheckInType.Card)
                {
                    return null;
                }

                return _orderUserService.AddIikoUserByPhoneWithResult(order, quickCheckin.GuestInfo.PhoneNumber,
                    operationService, false);
            }

            // A status of 0 is the only lookup outcome that adds the found user directly.
            if (userData != null && userData.Status == 0)
            {
                return _orderUserService.AddUserWithResult(order, userData, checkInType, operationService, false);
            }

            // Auto-registration happens only for phone check-ins, when the configuration enables
            // it and SailPlay reported the client as not found. The guest is created with the raw
            // phone number, not the normalized one.
            if (userData != null && userData.StatusCode == Clients.SailPlay.Enums.ResponceStatusCode.ClientNotFound && _configurationService.Get().AutoRegistrationEnabled
                && checkInType == CheckInType.Phone)
            {
                userData = _sailPlayUserService.CreateGuest(quickCheckin.GuestInfo.PhoneNumber,
                    RegistrationType.Auto);

                if (userData != null)
                {
                    return _orderUserService.AddUserWithResult(order, userData, checkInType, operationService, false);
                }

                _logger.WithoutSentry().Warning("[QC] Не удалось создать клиента в SailPlay");

                return null;
            }

            // Any remaining outcome, including a null userData or a failed card lookup, is logged
            // and yields null.
            _logger.WithoutSentry().Warning("[QC] Не удалось получить информацию о клиенте: {@UserData}", userData);

            return null;
        }

        private bool TryApplyPromocode(string promocode, IOrder order, string phone = null)
        {
            // Promocodes are never applied to offline orders; the method returns false without
            // showing a dialog.
            if (order.IsOffline(_externalDataService))
            {
                return false;
            }

            try
            {
                var status = _promocodeService.CheckPromocode(promocode, phone);

                if (status == PromocodeStatus.Ok)
                {
                    try
                    {
                        // The order is re-fetched by id before the add.
                        // EntityAlreadyInUseException is swallowed, and the method still returns
                        // true.
                        order = _operationService.GetOrderById(order.Id);
                        _promocodeService.AddPromocode(order, promocode);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                    }

                    return true;
                }

                // Each non-Ok status shows its own dialog and falls through to return false.
                if (status == PromocodeStatus.NotFound)
                {
                    _dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был найден.", "ОК");
                }
                else if (status == PromocodeStatus.NotAvailable)
                {
                    _dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не доступен.", "ОК");
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был добавлен.", "ОК");
                }
            }
            catch (Exception e)
            {
                // Exceptions from the check or from the dialogs are only logged, and false is
                // returned.
                _logger.Error(e, e.Message);
            }

            return false;
        }

        public void Dispose()
        {
            // Ends the barcode subscription and the external operation registration.
            _disposables?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Payload of the external check-in operation: the scanned value that gets parsed and the
        /// order that is flagged ready for Yandex pay.
        /// </summary>
        private sealed class ExternalCheckinOperationRequest
        {
            public string ScanValue { get; set; }
            public Guid OrderId { get; set; }
        }
    }
}
