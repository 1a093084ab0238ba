/*
 * Drives the guest check-in window for one order. The cashier types a phone or card, or a barcode
 * is scanned. The guest is then looked up in SailPlay, registered when not found, attached to the
 * order, and the loyalty view is opened. Manual input goes through CheckinCommand, which runs
 * Checkin on a pool task; scans and config updates are handled only after InitSubscriptions has
 * been called. Property changes from background work are marshalled onto the view's dispatcher,
 * and the _busy flag lets one check-in run at a time. When the order is offline, only phone
 * check-in works, and the guest is added without SailPlay.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Clients.SailPlay.Enums;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Enums;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Вью-модель окна чекина гостя: поиск гостя в SailPlay по телефону или карте, регистрация, добавление в заказ
    /// </summary>
    public class GuestCheckinViewModel : ReactiveObject, IRoutableViewModel
    {
        private const string DefaultStatusText = "Введите телефон или карту гостя, либо отсканируйте QR-код";
        /// <summary>
        /// Shown at start when the order is offline, and again by CheckinOffline when a card
        /// check-in is attempted offline.
        /// </summary>
        private const string OfflineStatusText = "Плагин в офлайн режиме. Чекин доступен только по телефону";
        private readonly ILogger _logger;
        private readonly IViewService _viewService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IValidateService _validateService;
        private readonly IExternalDataService _externalDataService;
        private readonly IQuickCheckinService _quickCheckinService;
        private readonly ICpqrHandleService _cpqrHandleService;
        private readonly IDialogNotifyService _notifyService;
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IOrder _order;
        /// <summary>
        /// Starts as the configuration read in the constructor. Once InitSubscriptions has run, it
        /// is replaced by each non-null value from the Changed stream, and scan rules read it.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Re-entrancy gate used with Interlocked: 0 means idle, 1 means a check-in is running. It
        /// is separate from IsBusy, which only drives the UI.
        /// </summary>
        private int _busy;

        [Reactive] public string Phone { get; set; }
        [Reactive] public string Card { get; set; }
        [Reactive] public bool IsAcceptManualCheckIn { get; set; }
        [Reactive] public bool IsBusy { get; set; }
        [Reactive] public string StatusText { get; set; }
        [Reactive] public StatusPanelState State { get; set; }

        /// <summary>
        /// Dispatcher of the window that hosts the router; every UI-bound property set from a
        /// background thread goes through it.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;
        public IScreen HostScreen { get; }
        private IViewManager ViewManager { get; }
        public ReactiveCommand<Unit, Unit> CheckinCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public string UrlPathSegment => "GuestCheckinView";

        public GuestCheckinViewModel(ILogger logger, IViewService viewService,
            ISailPlayUserService sailPlayUserService, IOrderUserService orderUserService,
            IValidateService validateService, IExternalDataService externalDataService,
            IQuickCheckinService quickCheckinService, ICpqrHandleService cpqrHandleService,
            IDialogNotifyService notifyService, IOperationService operationService, IViewManager viewManager,
            IOrder order, IScreen screen, RemoteConfigurationService<SailPlayPluginConfig> configurationService)
        {
            _logger = logger;
            _viewService = viewService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _validateService = validateService;
            _externalDataService = externalDataService;
            _quickCheckinService = quickCheckinService;
            _cpqrHandleService = cpqrHandleService;
            _notifyService = notifyService;
            _operationService = operationService;
            ViewManager = viewManager;
            _order = order;
            HostScreen = screen;
            _configurationService = configurationService;
            _config = configurationService.Get();

            IsAcceptManualCheckIn = _config.IsAcceptManualCheckIn;
            // The initial status reflects the offline state at construction: offline gives the
            // warning text and Warning state, otherwise the prompt with Unknow state.
            var offlineMode = order.IsOffline(_externalDataService);
            StatusText = offlineMode ? OfflineStatusText : DefaultStatusText;
            State = offlineMode ? StatusPanelState.Warning : StatusPanelState.Unknow;

            // Manual check-in is enabled only when the configuration allows it and phone or card
            // is non-blank. For example, manual allowed with Phone "" and Card "123" gives true.
            // Scanned cards bypass this because OnScan calls Checkin directly.
            CheckinCommand = ReactiveCommand.CreateFromObservable(CheckinObservable,
                this.WhenAnyValue(x => x.Phone, x => x.Card, x => x.IsAcceptManualCheckIn,
                    (phone, card, manual) => manual && (!string.IsNullOrWhiteSpace(phone) || !string.IsNullOrWhiteSpace(card))));
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);

            // The hash code identifies this instance in logs, so separate windows for the same
            // order can be told apart.
            _logger.Debug("Создана GuestCheckinViewModel {VmId} для заказа {Num}:{Id}. Офлайн: {Offline}.",
                GetHashCode(), _order?.Number, _order?.Id, offlineMode);
        }

        /// <summary>
        /// Подписки в окне.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            // Exceptions thrown inside the commands surface here and are only logged.
            CheckinCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            CloseCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            // Keeps _config current so that later scans apply the latest scan rules.
            _configurationService.Changed
                .Where(config => config != null)
                .Subscribe(config => _config = config)
                .DisposeWith(disposables);

            // Empty scans are dropped. Values starting with "YAQR" pass unchanged; all others are
            // first rewritten by the configured scan rule.
            _notifyService
                .BarcodeScanned.Where(q => !string.IsNullOrEmpty(q))
                .Subscribe(s => OnScan(s.StartsWith("YAQR", StringComparison.Ordinal) ? s : s.UseScanRule(_config)))
                .DisposeWith(disposables);
        }

        private void OnScan(string value)
        {
            // The scanner stream is shared, so a scan is ignored unless this view model is the
            // page the router currently shows.
            if (!ReferenceEquals(HostScreen.Router.GetCurrentViewModel(), this))
            {
                return;
            }

            try
            {
                QuickCheckinData checkinData = null;
                // There are three outcomes. A "YAQR" token is resolved by the cpqr service; a
                // value the validator accepts for quick check-in is converted from the barcode;
                // anything else is treated as a card.
                if (value.StartsWith("YAQR", StringComparison.Ordinal))
                {
                    checkinData = _cpqrHandleService.OnScan(value, _order);
                    _logger.Information("Быстрый чекин был получен из токена cpqr в окне чекина: номер телефона: {Phone}",
                        checkinData?.GuestInfo?.PhoneNumber);
                }
                else if (_validateService.QuickCheckin(value))
                {
                    checkinData = _quickCheckinService.ConvertFromBarcode(value);
                }

                if (checkinData != null)
                {
                    // When quick check-in data is found, the whole flow goes to the quick check-in
                    // service on the UI thread and card check-in is skipped.
                    Dispatcher.Invoke(() => _quickCheckinService.TryHandleAndNavigate(checkinData, _order, ViewManager,
                        _operationService, HostScreen));
                    return;
                }

                _logger.Information("В окне чекина отсканирована карта {Card}", value);
                // The card is shown in the field first. Check-in then runs on a pool thread as a
                // card check-in not marked manual.
                Dispatcher.Invoke(() => Card = value);
                Task.Run(() => Checkin(CheckInType.Card, false));
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Ищет гостя в SailPlay (регистрирует при отсутствии), добавляет его в заказ и открывает окно лояльности.
        /// </summary>
        private void Checkin()
        {
            // A non-blank Card means card check-in; otherwise phone. For example, Phone
            // "79001234567" with Card "  " gives a phone check-in. Always marked manual.
            Checkin(string.IsNullOrWhiteSpace(Card) ? CheckInType.Phone : CheckInType.Card, true);
        }

        private void Checkin(CheckInType checkInType, bool checkInByHand)
        {
            // Atomically moves _busy from 0 to 1. If another check-in holds it, this call logs and
            // returns without touching IsBusy; the finally block releases it.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                _logger.Debug("Чекин в заказе {Num} уже выполняется, повторный запрос пропущен.", _order?.Number);
                return;
            }

            Dispatcher.Invoke(() => IsBusy = true);
            try
            {
                // The phone is normalized and the card trimmed before validation. hasPhone also
                // matters for card check-in, where a valid phone allows registering an unknown
                // card.
                var phone = Phone.NormalizePhoneNumber();
                var card = Card?.Trim();
                var hasPhone = !string.IsNullOrEmpty(phone) && _validateService.Phone(phone);

                // Validation failures only update the status panel; nothing is sent to SailPlay.
                if (checkInType == CheckInType.Phone && !hasPhone)
                {
                    PushStatus(StatusPanelState.Error, "Некорректный номер телефона");
                    return;
                }

                if (checkInType == CheckInType.Card && !_validateService.Card(card))
                {
                    PushStatus(StatusPanelState.Error, "Некорректный номер карты");
                    return;
                }

                _logger.Information("Чекин гостя в заказе {Num}:{Id} по {Type}: {Value}. Вручную: {ByHand}.",
                    _order.Number, _order.Id, checkInType, checkInType == CheckInType.Phone ? phone : card, checkInByHand);

                // Offline state is checked again here, not only at construction, because it can
                // change while the window is open.
                if (_order.IsOffline(_externalDataService))
                {
                    CheckinOffline(checkInType, phone, checkInByHand);
                    return;
                }

                var userData = checkInType == CheckInType.Phone
                    ? _sailPlayUserService.GetUserDataByPhone(phone, 10, 0, _order, true)
                    : _sailPlayUserService.GetUserData(card, 10, 0);

                // A null result means SailPlay gave no answer. If the order has since gone
                // offline, the cashier is asked on the UI thread whether to continue offline. If
                // it has not, or they decline, an error asks them to retry.
                if (userData == null)
                {
                    var goOffline = false;
                    if (_order.IsOffline(_externalDataService))
                    {
                        Dispatcher.Invoke(() => goOffline = _viewService.ShowOfflineRetryDialog());
                    }

                    if (goOffline)
                    {
                        CheckinOffline(checkInType, phone, checkInByHand);
                    }
                    else
                    {
                        PushStatus(StatusPanelState.Error, "Не удалось получить информацию о госте. Повторите попытку");
                    }

                    return;
                }

                // Unknown guests are registered. An unknown card without a valid phone gets a
                // warning asking for one; otherwise CreateNewCard links the card to that phone. A
                // phone check-in calls CreateGuest.
                if (userData.StatusCode == ResponceStatusCode.ClientNotFound)
                {
                    if (checkInType == CheckInType.Card && !hasPhone)
                    {
                        PushStatus(StatusPanelState.Warning, "Карта не найдена. Для регистрации карты введите номер телефона гостя");
                        return;
                    }

                    _logger.Information("Гость {Phone} не найден в SailPlay и будет зарегистрирован.", phone);
                    userData = checkInType == CheckInType.Phone
                        ? _sailPlayUserService.CreateGuest(phone, RegistrationType.Handle)
                        : _sailPlayUserService.CreateNewCard(phone, card, RegistrationType.Handle);
                }

                // Covers a registration that returned nothing and any response whose status is not
                // Ok; the SailPlay message, if any, is appended.
                if (userData == null || userData.Status != ResponceStatus.Ok)
                {
                    _logger.Warning("Не удалось получить или зарегистрировать гостя: {@UserData}", userData);
                    PushStatus(StatusPanelState.Error, "Не удалось зарегистрировать гостя: " + userData?.Message);
                    return;
                }

                // A null guest id means the guest was not attached, so the loyalty view is not
                // opened.
                var guestId = _orderUserService.AddUserWithResult(_order, userData, checkInType, _operationService, checkInByHand);
                if (guestId == null)
                {
                    PushStatus(StatusPanelState.Error, "Не удалось добавить гостя в заказ");
                    return;
                }

                PushStatus(StatusPanelState.Success, "Гость добавлен в заказ");
                OpenLoyalty(false);
            }
            catch (Exception ex)
            {
                // Any exception ends as a logged error and a status message, and is not rethrown.
                _logger.Error(ex, "Ошибка при чекине гостя: {ErMsg}", ex.Message);
                PushStatus(StatusPanelState.Error, "Ошибка при чекине гостя: " + ex.Message);
            }
            finally
            {
                // IsBusy is cleared before the gate is released.
                Dispatcher.Invoke(() => IsBusy = false);
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private void CheckinOffline(CheckInType checkInType, string phone, bool checkInByHand)
        {
            // Offline, only phone check-in is possible; a card attempt gets the offline warning.
            if (checkInType != CheckInType.Phone)
            {
                PushStatus(StatusPanelState.Warning, OfflineStatusText);
                return;
            }

            // Adds the guest to the order by phone without SailPlay, then opens the loyalty view
            // in offline mode on success.
            var guestId = _orderUserService.AddIikoUserByPhoneWithResult(_order, phone, _operationService, checkInByHand);
            if (guestId == null)
            {
                PushStatus(StatusPanelState.Error, "Не удалось добавить гостя в заказ");
                return;
            }

            OpenLoyalty(true);
        }

        private void OpenLoyalty(bool offlineMode)
        {
            // Reads the order again by id, so the loyalty view gets it as it stands after the
            // guest was added, not the object passed at construction.
            var order = _operationService.GetOrderById(_order.Id);
            Dispatcher.Invoke(() => _viewService.ShowOrNavigateToLoyalty(HostScreen, order, ViewManager, _operationService,
                default, offlineMode));
        }

        private IObservable<Unit> CheckinObservable()
        {
            // Checkin runs on a pool task so SailPlay calls stay off the UI thread; completion is
            // delivered on the main thread scheduler.
            return Observable.StartAsync(() => Task.Factory.StartNew(Checkin), RxApp.MainThreadScheduler);
        }

        private void Close()
        {
            try
            {
                // Closes the host window on the UI thread; failures are logged and swallowed.
                Dispatcher.Invoke(() => (HostScreen as AppRouterScreen)?.View.Close());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
        }

        private void PushStatus(StatusPanelState state, string text)
        {
            // State and text are set in one dispatcher call, so both change together.
            Dispatcher.Invoke(() =>
            {
                State = state;
                StatusText = text;
            });
        }
    }
}
