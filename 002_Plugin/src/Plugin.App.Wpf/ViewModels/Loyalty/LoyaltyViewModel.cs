/*
 * Drives the loyalty window for one order: it loads the guest's profile, point balance, maximum
 * write-off and promocodes, and lets the cashier apply or cancel a point write-off, add promocodes
 * and re-check a guest by scanning a code. The constructor builds the commands and starts loading
 * at once, and `InitSubscriptions` must then be called by the view to attach error logging,
 * configuration and order-change listeners and the barcode handler. Each command runs its worker
 * method on a thread pool task, so every change to a bound property goes through the view's
 * `Dispatcher`. `IsReady` is set at the end of `Load`, and the public actions and event handlers
 * check it first, so they do nothing until loading has finished. Order changes, point write-offs
 * and promocodes all end in `RefreshMaxPoints`, which keeps the write-off stored in the order
 * equal to the current maximum while the write-off is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Enums;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Вью-модель окна лояльности
    /// </summary>
    public class LoyaltyViewModel : ReactiveObject, IRoutableViewModel, IScreen, IDisposable
    {
        /// <summary>
        /// Shown whenever the guest has no email, both in offline mode and when the server returns
        /// a blank email.
        /// </summary>
        private const string EmptyEmailText = "Email: не указан";
        private readonly ILogger _logger;
        /// <summary>
        /// Null when the host screen is not an `AppRouterScreen`. Most methods here call `Invoke`
        /// on it without a null check, so the view model needs such a host.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;
        private readonly IViewService _viewService;
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOrderPromocodeService _promocodeService;
        private readonly IOrderUserService _userService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IExternalDataService _externalDataService;
        private readonly IOrderSplitService _orderSplitService;
        private readonly ILoyaltySailPlayService _loyaltyService;
        private readonly IOperationService _operationService;
        private readonly IDialogNotifyService _notifyService;
        private readonly IQuickCheckinService _quickCheckinService;
        private readonly ICpqrHandleService _cpqrHandleService;
        private readonly INotificationService _notificationService;
        private readonly IOrderDiscountService _orderDiscountService;
        /// <summary>
        /// Only the constructor calls this delegate, and it sets `WindowVisible` to true when the
        /// window is created.
        /// </summary>
        private readonly Action<bool> _visibilityChange;
        private readonly WindowOptions _windowOptions;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Read by the barcode handler to apply scan rules. In online mode it is replaced whenever
        /// the remote configuration changes.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// Not readonly because `OnOrderChanged` replaces it with a fresh copy fetched by id, so
        /// later calculations work on the current state of the order.
        /// </summary>
        private IOrder _order;
        /// <summary>
        /// Имя клиента
        /// </summary>
        [Reactive] public string FirstName { get; set; }

        /// <summary>
        /// Отчество клиента
        /// </summary>
        [Reactive] public string MiddleName { get; set; }

        /// <summary>
        /// День рождения клиента 
        /// </summary>
        [Reactive] public string BirthDay { get; set; }

        /// <summary>
        /// Телефон клиента
        /// </summary>
        [Reactive] public string Phone { get; set; }

        /// <summary>
        /// Email клиента
        /// </summary>
        [Reactive] public string Email { get; set; }

        /// <summary>
        /// Баланс бонусов
        /// </summary>
        [Reactive] public decimal PointsBalance { get; set; }

        /// <summary>
        /// Максимально доступно для списания
        /// </summary>
        [Reactive] public decimal MaxPoints { get; set; }

        /// <summary>
        /// Списание баллов применено в заказе
        /// </summary>
        [Reactive] public bool IsPointsApplied { get; set; }

        /// <summary>
        /// Текст кнопки списания/отмены
        /// </summary>
        [Reactive] public string PointsButtonText { get; set; }

        /// <summary>
        /// Данные подгружены и можно взаимодействовать
        /// </summary>
        [Reactive] public bool IsReady { get; private set; }

        /// <summary>
        /// Введённый промокод
        /// </summary>
        [Reactive] public string EnteredPromocode { get; set; }

        /// <summary>
        /// Список примененных в заказе промокодов
        /// </summary>
        [Reactive] public List<string> AppliedPromocodes { get; set; }

        /// <summary>
        /// Статус бонусной системы
        /// </summary>
        [Reactive] public string PointsStatusText { get; set; }

        /// <summary>
        /// Состояние статуса бонусной системы
        /// </summary>
        [Reactive] public StatusPanelState PointsState { get; set; }

        /// <summary>
        /// Окно открыто в оффлайн режиме
        /// </summary>
        [Reactive] public bool OfflineMode { get; set; }

        /// <summary>
        /// Статус промокода
        /// </summary>
        [Reactive] public string PromoCodeStatusText { get; set; }

        /// <summary>
        /// Состояние статуса промокода
        /// </summary>
        [Reactive] public StatusPanelState PromocodeState { get; set; }

        /// <summary>
        /// Видимость окна
        /// </summary>
        [Reactive] public bool WindowVisible { get; set; }
        
        /// <summary>
        /// Вью модель меток для клиента
        /// </summary>
        [Reactive] public TagsViewModel TagsVM { get; set; }
        /// <summary>
        /// Вью модель меток для маркетинговых акций
        /// </summary>
        [Reactive] public MarketingActionsViewModel MarketingActionsVM { get; set; }
        public IScreen HostScreen { get; }
        public IViewManager ViewManager { get; }
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public ReactiveCommand<Unit, Unit> BackCommand { get; }
        public ReactiveCommand<Unit, Unit> ApplyPointsCommand { get; }
        public ReactiveCommand<Unit, Unit> ApplyPromocodeCommand { get; }
        public ICommand OpenCommand { get; }
        /// <summary>
        /// The four observables below are the enable conditions for the commands created in the
        /// constructor.
        /// </summary>
        public IObservable<bool> CanBackObservable { get; }
        public IObservable<bool> IsPointsMismatchObservable { get; }
        public IObservable<bool> CanApplyPromocodeObservable { get; }
        public IObservable<bool> HasAppliedPromocodesObservable { get; }
        public string UrlPathSegment => "LoyaltyView";
        public RoutingState Router { get; } = new RoutingState();

        /// <summary>
        /// The services are stored before any observable or command is built, because `LoadCommand`
        /// runs at the end of the constructor and needs all of them.
        /// </summary>
        public LoyaltyViewModel(ILogger logger, IViewService viewService,
            ILoyaltySailPlayService loyaltySailPlayService, IExternalDataService externalDataService,
            IOrderSplitService orderSplitService, IOrderPromocodeService promocodeService,
            INotificationService notificationService, IOrderUserService userService,
            ISailPlayUserService sailPlayUserService, ILoyaltySailPlayService loyaltyService,
            IOperationService operationService, IViewManager viewManager, IDialogNotifyService notifyService,
            IQuickCheckinService quickCheckinService, ICpqrHandleService cpqrHandleService,
            IOrderDiscountService orderDiscountService, IOrder order, IScreen screen,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService, bool? offlineMode,
            WindowOptions windowOptions = default)
        {
            _logger = logger;
            _viewService = viewService;
            _loyaltySailPlayService = loyaltySailPlayService;
            _promocodeService = promocodeService;
            _userService = userService;
            _sailPlayUserService = sailPlayUserService;
            _externalDataService = externalDataService;
            _orderSplitService = orderSplitService;
            _loyaltyService = loyaltyService;
            _operationService = operationService;
            ViewManager = viewManager;
            _notifyService = notifyService;
            _quickCheckinService = quickCheckinService;
            _cpqrHandleService = cpqrHandleService;
            _orderDiscountService = orderDiscountService;
            _notificationService = notificationService;
            _order = order;
            HostScreen = screen;
            // An explicit `offlineMode` argument wins. Only when it is null is the mode taken from
            // the order itself.
            OfflineMode = offlineMode ?? order.IsOffline(_externalDataService);
            _visibilityChange = v => WindowVisible = v;
            _visibilityChange(true);
            _windowOptions = windowOptions;
            _configurationService = configurationService;
            // Takes a snapshot of the configuration now. Live updates come only from the
            // subscription in `InitSubscriptions`.
            _config = configurationService.Get();

            // Back is enabled only while the host router has at least one entry on its navigation
            // stack.
            CanBackObservable = this.WhenAnyValue(x => x.HostScreen.Router.NavigationStack.Count)
                .Select(count => count > 0);
            // Re-evaluated whenever the applied list or the typed code changes. See
            // `CanApplyPromocode` for the rules.
            CanApplyPromocodeObservable = this.WhenAnyValue(x => x.AppliedPromocodes, x => x.EnteredPromocode,
                CanApplyPromocode);
            HasAppliedPromocodesObservable = this.WhenAnyValue(x => x.AppliedPromocodes,
                ap => ap != null && ap.Any());
            // Despite its name, this is true whenever any points can be written off, and it gates
            // `ApplyPointsCommand`. When `MaxPoints` is 0 the button is disabled for both applying
            // and cancelling.
            IsPointsMismatchObservable = this.WhenAnyValue(x => x.MaxPoints, maxPoints => maxPoints > decimal.Zero);

            // Each command wraps a method that returns an observable, and those methods run the
            // real work on a thread pool task.
            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseObservable);
            BackCommand = ReactiveCommand.CreateFromObservable(BackObservable, CanBackObservable);
            ApplyPointsCommand = ReactiveCommand.CreateFromObservable(ApplyPointsObservable, IsPointsMismatchObservable);
            ApplyPromocodeCommand = ReactiveCommand.CreateFromObservable(ApplyPromocodeObservable, CanApplyPromocodeObservable);

            _logger.Debug("Создана LoyaltyViewModel {VmId} для заказа {Num}:{Id}. Офлайн: {Offline}.",
                GetHashCode(), _order?.Number, _order?.Id, OfflineMode);
            // Loading starts as soon as the object exists, without being awaited. `IsReady` stays
            // false until `Load` reaches its end, and `EnsureReady` blocks commands during that
            // gap.
            LoadCommand.Execute().RunAsync(CancellationToken.None);
        }

        /// <summary>
        /// Подписки в окне.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            // Exceptions that escape a command are only logged. Without a subscriber on
            // `ThrownExceptions`, ReactiveUI would rethrow them through its default exception
            // handler.
            LoadCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            CloseCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            BackCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            ApplyPointsCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            ApplyPromocodeCommand.ThrownExceptions
                .Subscribe(ex => _logger.Error(ex, ex.Message))
                .DisposeWith(disposables);

            // Logs every change of the typed promocode, which makes it possible to trace when
            // `Load` overwrites what the cashier typed.
            this.WhenAnyValue(x => x.EnteredPromocode)
                .Subscribe(promocode =>
                    _logger.Debug("Промокод в VM лояльности: '{Promocode}' (VM {VmId}, заказ {Num}).",
                        promocode, GetHashCode(), _order?.Number))
                .DisposeWith(disposables);

            // Configuration and order-change updates are skipped in offline mode. Note that
            // `OfflineMode` is read when this method runs, so a switch to offline during loading
            // counts only if it happened before this call.
            if (!OfflineMode)
            {
                // The throttle keeps only the last configuration received in any 500 ms burst.
                // Null values are dropped, so `_config` is never set to null here.
                _configurationService.Changed
                    .WhereNotNull()
                    .Throttle(500.Milliseconds())
                    .Subscribe(config => _config = config)
                    .DisposeWith(disposables);
                // Only changes to this window's order reach `OnOrderChanged`. The filter compares
                // with `_order.Id`, which stays the same even when `_order` is replaced.
                _notificationService
                    .OrderChanged
                    .Where(item => item.Entity.Id == _order.Id)
                    .Subscribe(OnOrderChanged)
                    .DisposeWith(disposables);
            }

            // Empty scans are dropped. Codes starting with "YAQR" are passed on unchanged, and
            // every other code is first rewritten by the configured scan rule.
            _notifyService
                .BarcodeScanned.Where(q => !string.IsNullOrEmpty(q))
                .Subscribe(s => OnScan(s.StartsWith("YAQR", StringComparison.Ordinal) ? s : s.UseScanRule(_config)))
                .DisposeWith(disposables);
        }

        private void OnScan(string value)
        {
            // Several windows may be open on the same router, so only the view model currently on
            // screen reacts to a scan.
            if (!ReferenceEquals(HostScreen.Router.GetCurrentViewModel(), this))
            {
                return;
            }

            if (!EnsureReady(nameof(OnScan)))
            {
                return;
            }

            // Codes with the "YAQR" prefix are decoded by the cpqr service using the order.
            // Everything else is parsed as a quick check-in barcode. Both paths may return null.
            QuickCheckinData checkinData;
            if (value.StartsWith("YAQR", StringComparison.Ordinal))
            {
                checkinData = _cpqrHandleService.OnScan(value, _order);
                _logger.Information("Быстрый чекин был получен из токена cpqr: номер телефона: {Phone}",
                    checkinData?.GuestInfo?.PhoneNumber);
            }
            else
            {
                checkinData = _quickCheckinService.ConvertFromBarcode(value);
            }

            if (checkinData == null)
            {
                _logger.Information("Не удалось получить быстрый чекин из скана. Чекин будет проигнорирован", Phone);
                return;
            }

            // Compares normalised phone numbers, so the same guest in a different format still
            // counts as a repeat scan. A repeat does not navigate anywhere.
            if (checkinData.GuestInfo?.PhoneNumberNormalize == Phone.NormalizePhoneNumber())
            {
                _logger.Information("Клиент {Phone} был отсканирован повторно из окна лояльности. Чекин будет проигнорирован.",
                    Phone);
                // For a repeat scan that carries a cpqr payload, the raw token is still passed on
                // together with the first customer id of the order, or null if the order has none.
                if (!string.IsNullOrEmpty(checkinData.CpqrPayload))
                {
                    var client = _order.CustomerIds?.FirstOrDefault();
                    _logger.Information("Токен будет передан в плагин оплаты с клиентом {Id}.", client);
                    _cpqrHandleService.InvokeCpqr(value, _order, client);
                }

                return;
            }
            try
            {
                // A new guest is handled and navigated on the UI thread. If `Dispatcher` is null,
                // nothing happens.
                Dispatcher?.Invoke(() =>
                    _quickCheckinService.TryHandleAndNavigate(checkinData, _order, ViewManager, _operationService,
                        HostScreen));
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Runs on a thread pool task started by `LoadObservable`. It sets `IsReady` even when
        /// loading throws, so a failed load still leaves a usable window, with the fields empty or
        /// at their defaults.
        /// </summary>
        public void Load()
        {
            try
            {
                // офлайн режим без интернета
                if (OfflineMode)
                {
                    // The client comes from the order through the operation service, with no call
                    // to the loyalty server. That is why only name, main phone, main email and
                    // birth date are shown here.
                    var client = _userService.GetOrderClient(_order, _operationService);
                    Dispatcher.Invoke(() =>
                    {
                        FirstName = client?.Name;
                        Phone = client?.Phones?.FirstOrDefault(x => x.IsMain)?.Value;
                        Email = client?.Emails?.FirstOrDefault(x => x.IsMain)?.Value ?? EmptyEmailText;
                        BirthDay = client?.BirthDate?.ToString("dd.MM.yyyy");
                    });
                    PushPointsMessage(StatusPanelState.Warning,
                        "Плагин в офлайн режиме. Списание баллов и использование промокодов недоступно. Доступно только накопление баллов.");
                }
                else
                {
                    // Online path: fetch the SailPlay profile. A `ClientNotFound` answer makes
                    // `Load` register the order's phone as a guest automatically, then continue
                    // with the created profile.
                    var userData = _userService.GetUserData(_order, true);
                    if (userData?.StatusCode == Clients.SailPlay.Enums.ResponceStatusCode.ClientNotFound)
                    {
                        // пользователь не зарегистрирован
                        userData = _sailPlayUserService.CreateGuest(_userService.GetUserPhone(_order), RegistrationType.Auto);
                    }

                    // A null profile (failed request or failed registration) switches the window
                    // to offline mode, and `Load` runs again down the offline branch.
                    if (userData == null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            OfflineMode = true;
                        });
                        _logger.Debug("Не удалось получить инфо о пользователе при открытии окна лояльности. Окно будет открыто в оффлайн режиме.");
                        // The nested call sets `IsReady`, and also skips tags and actions because
                        // `OfflineMode` is now true. The return keeps the outer call from
                        // repeating that tail.
                        Load();
                        return;
                    }

                    // The stored write-off and the maximum are read off the UI thread before the
                    // dispatcher block, so the server calls do not freeze the window.
                    var points = ProvisionalPoints();
                    var pointsMax = _loyaltyService.GetPointsMax(_order);
                    _logger.Debug(
                        "Открывается окно лояльности для заказа {Num}:{Id}. Максимальное списание: {PMax}. Списание, применённое в заказ: {P}.",
                        _order?.Number, _order?.Id, pointsMax, points);
                    
                    Dispatcher.Invoke(() =>
                    {
                        FirstName = userData.FirstName;
                        MiddleName = userData.MiddleName;
                        BirthDay = $"{userData.BirthDate?.ToString("dd.MM.yyyy") ?? "не указана"}";
                        // Strips any plus signs and adds one in front: "79001234567" and
                        // "+79001234567" both become "+79001234567".
                        Phone = !string.IsNullOrEmpty(userData.Phone) ? "+" + userData.Phone.Replace("+", "") : string.Empty;
                        Email = string.IsNullOrWhiteSpace(userData.Email) ? EmptyEmailText : userData.Email;
                        PointsBalance = userData.Points.Confirmed;
                        MaxPoints = pointsMax;
                        // The write-off counts as applied only when the stored amount equals the
                        // current maximum and the maximum is positive. With a maximum of 150, a
                        // stored 150 is applied, while a stored 100 or 0 is not.
                        IsPointsApplied = pointsMax > decimal.Zero && points == pointsMax;
                        var lastPromocode = _promocodeService.GetLastPromocode(_order);
                        _logger.Debug(
                            "Load() лояльности перезаписывает промокод: было '{Old}', станет '{New}' (VM {VmId}, заказ {Num}).",
                            EnteredPromocode, lastPromocode, GetHashCode(), _order?.Number);
                        // Replaces whatever the cashier typed before loading finished with the
                        // last promocode stored in the order.
                        EnteredPromocode = lastPromocode;
                        AppliedPromocodes = _promocodeService.GetPromocodes(_order);
                        
                        // If the order already holds a promocode, a success status is shown for
                        // three seconds, then the hint from `ChangePromocodeState` returns.
                        if (!string.IsNullOrEmpty(EnteredPromocode))
                        {
                            ChangePromocodeState("Промокод был добавлен", StatusPanelState.Success, TimeSpan.FromSeconds(3));
                        }
                    });
                    

                    // Called after the dispatcher block so the button text uses the `MaxPoints`
                    // and `IsPointsApplied` values just set.
                    UpdatePointsButtonText();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при загрузке окна лояльности: {ErMsg}", ex.Message);
            }

            // все базовые команды и подписки активированы (теги подгрузятся в фоне позже)
            Dispatcher.Invoke(() =>
            {
                // From here on, `EnsureReady` lets commands, scans and order-change events
                // through.
                IsReady = true;
                _logger.Debug(
                    "LoyaltyViewModel {VmId} полностью загружена (кроме тегов и акций) для заказа {Num}:{Id}. Команды и  некоторые подписки окна активированы.",
                    GetHashCode(), _order?.Number, _order?.Id);
            });

            // теги и акции - вторичные и загружаем в фоне, они могут долго подгружаться, либо завалиться с ошибкой не заблокировав основное взаимодействие с окном.
            if (!OfflineMode)
            {
                // Both tasks are started without waiting. Tags use the `Phone` set above, and each
                // child view model is assigned from a thread pool thread when its load completes.
                LoadTags();
                LoadMarketingActions();
            }
        }

        /// <summary>
        /// Builds the marketing actions view model from a fresh loyalty calculation of the order.
        /// Until the task finishes `MarketingActionsVM` is null, which is why the callers use `?.`.
        /// </summary>
        public Task LoadMarketingActions()
        {
            return Task.Run(() =>
            {
                MarketingActionsVM = new MarketingActionsViewModel(_loyaltySailPlayService.GetCalc(_order), _logger, ViewManager, HostScreen);
            });
        }
        /// <summary>
        /// Builds the tags view model for the phone shown in the window, so it must run after
        /// `Load` has set `Phone`.
        /// </summary>
        public Task LoadTags()
        {
            return Task.Run(() =>
            {
                TagsVM = new TagsViewModel(_logger, ViewManager, _sailPlayUserService, Phone, HostScreen);
            });
        }
        /// <summary>
        /// Runs `Load` on the thread pool and delivers the result notification on
        /// `RxApp.MainThreadScheduler`.
        /// </summary>
        public IObservable<Unit> LoadObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Load), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Closes the window first, then recalculates the discount in the background so closing
        /// does not wait on the server.
        /// </summary>
        public void Close()
        {
            try
            {
                Dispatcher.Invoke(() => (HostScreen as AppRouterScreen)?.View.Close());
                Task.Run(() =>
                {
                    try
                    {

                        // Only orders in pre-bill (`Bill`) status get their discount recalculated
                        // from the current loyalty cart. A failure here is logged at information
                        // level and does not reach the user.
                        if (_order.Status == OrderStatus.Bill)
                        {
                            _orderDiscountService.UpdateDiscount(_order,
                                _loyaltySailPlayService.GetCalc(_order)?.Cart, null, true);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Information("Не удалось обновить скидку по закрытию окна лояльности для заказа пречека из за ошибки: {ErMsg}", e.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> CloseObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Close), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// The UI-thread block decides where Back leads, based on how the window was opened.
        /// </summary>
        public void Back()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // When the window was opened without an action choice, there is no earlier
                    // page to return to, so Back goes to guest check-in instead of popping the
                    // router.
                    if (_windowOptions.OpenKind == OpenKind.WithoutActionChoice)
                    {
                        _viewService.NavigateToGuestCheckin(HostScreen, ViewManager, _operationService, _order);
                    }
                    else
                    {
                        HostScreen.Router.NavigateBack.Execute().RunAsync(CancellationToken.None);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> BackObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(Back), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Toggles the write-off. If it is applied it is cleared; otherwise the full `MaxPoints` is
        /// stored in the order. The button text is updated at the end even after an error.
        /// </summary>
        public void ApplyPoints()
        {
            if (!EnsureReady(nameof(ApplyPoints)))
            {
                return;
            }

            try
            {
                // Cancelling removes the write-off stored in the order. `MaxPoints` is kept, so
                // the button can offer the same amount again.
                if (IsPointsApplied)
                {
                    _logger.Information("Была нажата кнопка списания на отмену списания {Points} бонусов", MaxPoints);
                    _loyaltySailPlayService.ClearProvisionalPoints(_order);
                    Dispatcher.Invoke(() =>
                    {
                        IsPointsApplied = false;
                        PushPointsMessage(StatusPanelState.Success, "Cписание отменено");
                    });
                }
                else
                {
                    _logger.Information("Была нажата кнопка списания на {Points} бонусов", MaxPoints);
                    // Always writes off the whole current maximum. No partial amount can be chosen
                    // here.
                    _loyaltySailPlayService.AddProvisionalPoints(MaxPoints, _order);
                    ProvisionalPoints();

                    Dispatcher.Invoke(() => IsPointsApplied = true);
                    PushPointsMessage(StatusPanelState.Success, "Баллы добавлены в заказ");
                    // Writing points off can change the promotion calculation and with it the
                    // allowed maximum. The refresh lines the stored amount up with the new
                    // maximum.
                    RefreshMaxPoints();
                }

                // Marketing actions are rebuilt from a new calculation in both branches, because
                // applying or cancelling points changes which actions qualify.
                MarketingActionsVM?.UpdateActionsList(_loyaltyService.GetCalc(_order));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                Dispatcher.Invoke(() =>
                    PushPointsMessage(StatusPanelState.Error, "Не удалось добавить баллы в заказ: " + ex.Message));
            }

            UpdatePointsButtonText();
        }

        public IObservable<Unit> ApplyPointsObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(ApplyPoints), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Checks the typed code against the guest's phone. Only an `Ok` result adds it to the
        /// order, and each result shows a status and posts a warning message.
        /// </summary>
        public void ApplyPromocode()
        {
            if (!EnsureReady(nameof(ApplyPromocode)))
            {
                return;
            }

            try
            {
                _logger.Debug("Нажата кнопка «Применить» для промокода '{Promocode}' (VM {VmId}, заказ {Num}).",
                    EnteredPromocode, GetHashCode(), _order?.Number);
                var result = _promocodeService.CheckPromocode(EnteredPromocode, Phone);
                if (result == PromocodeStatus.Ok)
                {
                    // на момент загрузки окна, при открытии с чека оплаты нет номера пречека, нужно обновить заказ
                    var order = _operationService.GetOrderById(_order.Id);
                    // The code is added to the re-fetched order, and the applied list is read back
                    // from that same copy.
                    _promocodeService.AddPromocode(order, EnteredPromocode);
                    Dispatcher.Invoke(() =>
                    {
                        AppliedPromocodes = _promocodeService.GetPromocodes(order);
                        PromoCodeStatusText = "Промокод был добавлен";
                        PromocodeState = StatusPanelState.Success;
                    });
                    // A new promocode can change the promotion calculation, so the maximum
                    // write-off and the marketing actions are recomputed after it.
                    RefreshMaxPoints();
                    MarketingActionsVM?.UpdateActionsList(_loyaltyService.GetCalc(_order));
                    _operationService.AddWarningMessage(PromoCodeStatusText);
                }
                else if (result == PromocodeStatus.NotFound)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PromoCodeStatusText = "Промокод не был найден";
                        PromocodeState = StatusPanelState.Error;
                    });
                    _operationService.AddWarningMessage(PromoCodeStatusText);

                }
                else if (result == PromocodeStatus.NotAvailable)
                {
                    Dispatcher.Invoke(() =>
                    {
                        PromoCodeStatusText = "Промокод недоступен";
                        PromocodeState = StatusPanelState.Error;
                    });
                    _operationService.AddWarningMessage(PromoCodeStatusText);
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        PromoCodeStatusText = "Промокод не был добавлен";
                        PromocodeState = StatusPanelState.Error;
                    });
                    _operationService.AddWarningMessage(PromoCodeStatusText);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        public IObservable<Unit> ApplyPromocodeObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(ApplyPromocode), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Shows a status for the given time, then returns to a neutral hint. Being `async void`,
        /// callers do not wait, and an exception after the delay is not returned to them.
        /// </summary>
        private async void ChangePromocodeState(string text, StatusPanelState state, TimeSpan duration)
        {
            Dispatcher.Invoke(() =>
            {
                PromoCodeStatusText = text;
                PromocodeState = state;
            });
            await Task.Delay(duration);
            // The hint is chosen after the delay, so it reflects the order status at that moment.
            // An order in `Bill` status asks for the pre-bill to be removed first.
            var promoStatusText = "Введите промокод и нажмите кнопку «Применить»";
            if (_order.Status.Equals(OrderStatus.Bill))
            {
                promoStatusText = "Для добавления промокода снимите пречек";
            }
            Dispatcher.Invoke(() =>
            {
                PromoCodeStatusText = promoStatusText;
                PromocodeState = StatusPanelState.Unknow;
            });
        }

        /// <summary>
        /// Apply is disabled for a blank code, for an order in `Bill` status and for a code already
        /// applied.
        /// </summary>
        private bool CanApplyPromocode(List<string> appliedPromocodes, string promocode)
        {
            if (string.IsNullOrWhiteSpace(promocode)) return false;
            if (_order.Status.Equals(OrderStatus.Bill)) return false;
            // The typed code is upper-cased before the lookup, so "abc" is rejected when the list
            // holds "ABC". A null list allows any non-blank code.
            return !(appliedPromocodes?.Contains(promocode.ToUpper()) == true);
        }

        /// <summary>
        /// Защита для публичных команд: VM собирается асинхронно (<see cref="LoadObservable"/>),
        /// и команды включаются до завершения <see cref="Load"/>. Если пользователь успевает
        /// нажать кнопку раньше — состояние еще не подтянуто с сервера/БД, и любая команда
        /// могла бы вычислить что-то на пустых данных. Пишем в лог как .Fatal, т.к. такая
        /// ситуация - нарушение порядка жизненного цикла окна, ее нужно заметить в логах.
        /// </summary>
        private bool EnsureReady(string action)
        {
            // Returns true at once after loading. Otherwise the early call is logged with a new
            // exception for its stack, and the caller gets false.
            if (IsReady) return true;
            var ex = new InvalidOperationException($"Команда {action} вызвана до завершения загрузки окна лояльности.");
            _logger.Fatal(ex,
                "Команда {Action} вызвана до завершения загрузки окна лояльности. VM {VmId}, заказ {Num}:{Id}.",
                action, GetHashCode(), _order?.Number, _order?.Id);
            return false;
        }

        /// <summary>
        /// Gets the current maximum from the loyalty service and keeps the stored write-off equal
        /// to it while `IsPointsApplied` is true.
        /// </summary>
        private void RefreshMaxPoints(int? forceRequestTimeout = null)
        {
            var pointsMax = _loyaltyService.GetPointsMax(_order, forceRequestTimeout);
            // The maximum changed. For example, with 100 applied and a new maximum of 80, the
            // order is rewritten to 80 and the cashier sees the new amount. A new maximum of 0
            // clears the write-off instead.
            if (MaxPoints != pointsMax)
            {
                // The stored amount is updated before `MaxPoints` is set, so the order never keeps
                // a write-off larger than the new limit while the UI catches up.
                if (IsPointsApplied)
                {
                    _logger.Information("Обновление намерения списать в заказе {Num}:{Id}", _order.Number, _order.Id);
                    _loyaltySailPlayService.AddProvisionalPoints(pointsMax, _order);
                }

                Dispatcher.Invoke(() =>
                {
                    MaxPoints = pointsMax;
                    // A maximum of zero means no write-off is possible, so the applied state is
                    // dropped and the stored amount is cleared.
                    if (pointsMax == decimal.Zero)
                    {
                        IsPointsApplied = false;
                        _loyaltySailPlayService.ClearProvisionalPoints(_order);
                        PushPointsMessage(StatusPanelState.Warning,
                            $"После перерасчёта акций списание стало недоступно");
                    }
                    else
                    {
                        PushPointsMessage(StatusPanelState.Warning,
                            $"Максимальное доступное для списания количество баллов изменено на {pointsMax}");
                    }
                });
                UpdatePointsButtonText();
            }
            else if (IsPointsApplied && ProvisionalPoints() != pointsMax)
            {
                // заказ изменился, а максимум нет: намерение списать пишется заново
                _logger.Information("Обновление намерения списать в заказе {Num}:{Id}", _order.Number, _order.Id);
                // Same maximum but a different stored amount, for instance after the order was
                // split or rebuilt. The maximum is stored again so the applied state stays true.
                _loyaltySailPlayService.AddProvisionalPoints(pointsMax, _order);
            }
        }

        /// <summary>
        /// Отменялка для статусов бонусной программы.
        /// </summary>
        private CancellationTokenSource _pointsCts = new CancellationTokenSource();

        /// <summary>
        /// Sets the points status at once. With a non-default `timeout`, it clears the status after
        /// that time unless a newer timed message has replaced it. Every call in this class passes
        /// no timeout, so those messages stay until the next one.
        /// </summary>
        private void PushPointsMessage(StatusPanelState state, string text, TimeSpan timeout = default)
        {
            Dispatcher.Invoke(() =>
            {
                PointsState = state;
                PointsStatusText = text;
            });

            if (timeout == default) return;

            // Cancelling the previous source wakes its waiting task early, so that task never
            // clears the newer message.
            _pointsCts?.Cancel();
            _pointsCts = new CancellationTokenSource();
            var cts = _pointsCts;

            Task.Run(() =>
            {
                try
                {
                    // `WaitOne` returns true when cancelled and false when the time runs out. The
                    // status is cleared only after a full wait and only if this source is still
                    // the current one.
                    if (!cts.Token.WaitHandle.WaitOne(timeout) &&
                        ReferenceEquals(_pointsCts, cts) &&
                        !cts.IsCancellationRequested)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            PointsState = StatusPanelState.Unknow;
                            PointsStatusText = string.Empty;
                        });
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            });
        }

        /// <summary>
        /// Runs for every change to this order. `_order` is replaced with a fresh copy, and the
        /// write-off is realigned with the new maximum.
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> entity)
        {
            if (!EnsureReady(nameof(OnOrderChanged)))
            {
                return;
            }
            try
            {
                _order = _operationService.GetOrderById(_order.Id);
                // Without an applied write-off, any amount left stored in the order is removed so
                // it cannot be charged by accident.
                if (!IsPointsApplied)
                {
                    _loyaltySailPlayService.ClearProvisionalPoints(_order);
                }
                RefreshMaxPoints();
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Cancels a pending status clear, so no background task touches the dispatcher after
        /// disposal. Other subscriptions belong to the `CompositeDisposable` passed to
        /// `InitSubscriptions`.
        /// </summary>
        public void Dispose()
        {
            _pointsCts?.Cancel();
        }

        /// <summary>
        /// The text has three states: unavailable when the maximum is zero or less, cancel when
        /// points are applied, otherwise the amount followed by the correctly declined Russian word
        /// for points.
        /// </summary>
        private void UpdatePointsButtonText()
        {
            Dispatcher.Invoke(() =>
            {
                if (MaxPoints <= 0)
                    PointsButtonText = "СПИСАНИЕ НЕДОСТУПНО";
                else if (IsPointsApplied)
                    PointsButtonText = "ОТМЕНИТЬ СПИСАНИЕ БАЛЛОВ";
                else
                    PointsButtonText = $"СПИСАТЬ {MaxPoints} {PointsRightText}";
            });
        }

        /// <summary>
        /// Picks the Russian plural form from the last digits of `MaxPoints`.
        /// </summary>
        private string PointsRightText
        {
            get
            {
                string Func()
                {
                    var absDecimal = Math.Abs(MaxPoints);
                    // Examples: 1 and 21 give "БАЛЛ". 11, 12 and 25 give "БАЛЛОВ", because 11 to
                    // 14 are excluded by the hundreds check. 3 and 23 give "БАЛЛА".
                    var modOne = absDecimal % 10;
                    var modHundred = absDecimal % 100;
                    if (modOne == 1 && modHundred != 11)
                        return "балл".ToUpper();
                    if (modOne >= 2 && modOne <= 4 && (modHundred < 10 || modHundred >= 20))
                        return "балла".ToUpper();
                    return "баллов".ToUpper();
                }

                return Func();
            }
        }

        /// <summary>
        /// Возвращает намерение по списанию в <see cref="IOrder"/>, для родительских id использует <see cref="IOrderSplitService"/>
        /// </summary>
        private decimal ProvisionalPoints()
        {
            // не делит на части, не родительский id
            if (_order.GetParentId(_externalDataService) == null)
            {
                // An order without a parent id stores its write-off directly, so the loyalty
                // service reads it from the order.
                return _loyaltySailPlayService.GetProvisionalPoints(_order);
            }

            // For a split order, the write-off is read from the SailPlay order that the split
            // service keeps for it.
            return _orderSplitService.GetSailPlayOrder(_order).DiscountPoints;
        }
    }
}
