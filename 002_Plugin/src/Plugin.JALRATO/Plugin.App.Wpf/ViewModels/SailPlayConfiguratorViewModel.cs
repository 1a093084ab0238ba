/*
 * Edits and saves the SailPlay loyalty plugin settings in a routed WPF view. Each setting is a
 * [Reactive] property bound to the view and copied to or from the single _config object held by
 * the view model. The constructor builds the commands and starts LoadCommand at once. LoadCommand
 * reads the stored configuration and fills the properties. SaveConfigCommand validates the input,
 * checks admin permission, writes the properties back into _config and saves it through the remote
 * configuration service. The order-handling dialog changes only the order-handling fields of
 * _config, so they are kept by a later save.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.App.Wpf.Views;
using Plugin.App.Wpf.Views.Loyalty;
using Plugin.App.Wpf.Views.Settings;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Enums;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;
using Splat;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using ILogger = Serilog.ILogger;


namespace Plugin.App.Wpf.ViewModels
{
    public class SailPlayConfiguratorViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        private readonly IDialogService _dialogService;
        private readonly ILogger _logger;
        private readonly IViewManager _viewManager;
        /// <summary>
        /// One token is shared by every command task and by the initial load.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        /// <summary>
        /// Set by LoadCommandHandle. The save and order-handling paths change this object in place,
        /// so they depend on a load having completed first.
        /// </summary>
        private SailPlayPluginConfig _config;
        /// <summary>
        /// The command bodies run inside tasks, so closing the view goes through this dispatcher.
        /// </summary>
        private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;


        #region Для настроек SailPlay

        [Reactive] public string Server { get; set; }
        [Reactive] public string PinCode { get; set; }

        [Reactive] public string StoreDepartmentId { get; set; }

        [Reactive] public string StoreDepartmentKey { get; set; }

        [Reactive] public bool IsBonusesUse { get; set; }
        [Reactive] public bool PrintAdditionalInformation { get; set; }
        [Reactive] public bool SkipActionChoice { get; set; }

        [Reactive] public string RangeCountCharCardNumber { get; set; }

        [Reactive] public string TagsList { get; set; }

        [Reactive] public bool DarkMode { get; set; } = false;

        [Reactive] public bool IsAcceptManualCheckIn { get; set; }

        [Reactive] public bool SendNomenclatureById { get; set; }

        [Reactive] public bool HideLoyaltyButton { get; set; }

        [Reactive] public bool SelfCheckInEnabled { get; set; }

        [Reactive] public bool PluginDisabled { get; set; }

        [Reactive] public string SelfCheckinQrTemplate { get; set; }

        #endregion

        public ReactiveCommand<Unit, Unit> OpenOrderHandlingSettingsCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        /// <summary>
        /// Opens the order-sending dialog and waits for it to return. It then re-reads the
        /// configuration through Get and copies only the four order-handling fields into _config,
        /// so a later SaveConfig keeps those changes while the other unsaved edits on this screen
        /// stay untouched.
        /// </summary>
        IObservable<Unit> OpenOrderHandlingSettings()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(() =>
                {
                    _dialogService.ShowDialog<OrderSendParametersViewModel>(parameters: new NamedParameter("viewManager", _viewManager));

                    var config = _configurationService.Get();
                    _config.OrderHandlingRule.SendingHallOrders = config.OrderHandlingRule.SendingHallOrders;
                    _config.OrderHandlingRule.SendingDeliveryOrders = config.OrderHandlingRule.SendingDeliveryOrders;
                    _config.OrderHandlingRule.SendingDeliveryWithoutSource = config.OrderHandlingRule.SendingDeliveryWithoutSource;
                    _config.OrderHandlingRule.SourcesForSendig = config.OrderHandlingRule.SourcesForSendig;
                }, _tokenSource.Token), RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Replaces _config with freshly loaded data, then copies it into the bound properties.
        /// Only the first SailPlay account is shown.
        /// </summary>
        IObservable<Unit> LoadCommandHandle()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(() =>
                {
                    _config = _configurationService.Load();
                    Server = _config.FirstSailPlayAccount.Server;
                    PinCode = _config.FirstSailPlayAccount.PinCode;
                    StoreDepartmentId = _config.FirstSailPlayAccount.StoreDepartmentId;
                    StoreDepartmentKey = _config.FirstSailPlayAccount.StoreDepartmentKey;
                    // Tags are shown as one comma-separated line. A null list becomes an empty
                    // string.
                    TagsList = string.Join(",", _config.TagList ?? Enumerable.Empty<string>());
                    RangeCountCharCardNumber = _config.RangeCountCharCardNumber;
                    IsBonusesUse = _config.IsBonusesUse;
                    PrintAdditionalInformation = _config.PrintAdditionalInformation;
                    DarkMode = _config.DarkMode;
                    IsAcceptManualCheckIn = _config.IsAcceptManualCheckIn;
                    HideLoyaltyButton = _config.HideLoyaltyButton;
                    SendNomenclatureById = _config.SendNomenclatureById;
                    PluginDisabled = _config.PluginDisabled;
                    // The property SkipActionChoice stands for the config field SkipCheckinWindow,
                    // and SaveConfig writes it back the same way.
                    SkipActionChoice = _config.SkipCheckinWindow;
                    SelfCheckInEnabled = _config.SelfCheckInEnabled;
                    SelfCheckinQrTemplate = _config.SelfCheckinQrTemplate;
                }, _tokenSource.Token), RxApp.MainThreadScheduler);
        }

        IObservable<Unit> CloseCommandHandle()
        {
            return Observable
                .StartAsync(() => Task.Factory.StartNew(() =>
                                {
                                    Dispatcher.Invoke(Close);
                                }, _tokenSource.Token),
                    RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Command failures are logged at Information level. The null-conditional guards a missing
        /// logger.
        /// </summary>
        private void WriteExceptionToLog(Exception ex)
        {
            _logger?.Information(ex, ex.Message);
        }



        public SailPlayConfiguratorViewModel(ILogger logger, IDialogService dialogService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, IViewManager viewManager, IScreen screen)
        {
            _configurationService = configurationService;
            _dialogService = dialogService;
            HostScreen = screen;
            _viewManager = viewManager;
            _logger = logger;
            LoadCommand = ReactiveCommand.CreateFromObservable(LoadCommandHandle);
            CloseCommand = ReactiveCommand.CreateFromObservable(CloseCommandHandle);
            // Saving is disabled while LoadCommand runs, so a save cannot copy properties into a
            // _config that is still being replaced.
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfigObservable, LoadCommand.IsExecuting.Select(loading => !loading));
            OpenOrderHandlingSettingsCommand = ReactiveCommand.CreateFromObservable(OpenOrderHandlingSettings);
            // Loading starts as soon as the view model is built, before any view subscribes to
            // ThrownExceptions.
            LoadCommand.Execute().RunAsync(_tokenSource.Token);
        }
        /// <summary>
        /// Each command logs its own exceptions. The subscriptions end when the given container is
        /// disposed.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            LoadCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(disposables);
            CloseCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(disposables);
            SaveConfigCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(disposables);
            OpenOrderHandlingSettingsCommand.ThrownExceptions.Subscribe(WriteExceptionToLog).DisposeWith(disposables);
        }

        /// <summary>
        /// Each check stops the save at the first failure, and a notification tells the user why.
        /// Invalid range text leaves _config untouched. A missing admin permission also leaves it
        /// untouched. Errors thrown while copying or saving are logged and shown. Errors thrown by
        /// the validation or the permission check reach only the outer catch and are logged.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                // The pattern accepts either digits only or two digit runs joined by one hyphen.
                // For example, "16", "8-19" and "" match, but "8-" followed by a letter does not.
                var validateErrors = new RangeCountCharValidator("^[\\d]*$|^[\\d]*-[\\d]*$").Validate(RangeCountCharCardNumber);
                if (validateErrors.IsValid)
                {
                    if (_viewManager.CheckAdminPermission())
                    {
                        try
                        {
                            _config.FirstSailPlayAccount.Server = Server;
                            _config.FirstSailPlayAccount.PinCode = PinCode;
                            _config.FirstSailPlayAccount.StoreDepartmentId = StoreDepartmentId;
                            _config.FirstSailPlayAccount.StoreDepartmentKey = StoreDepartmentKey;
                            _config.SelfCheckInEnabled = SelfCheckInEnabled;
                            _config.SelfCheckinQrTemplate = SelfCheckinQrTemplate;
                            _config.RangeCountCharCardNumber = RangeCountCharCardNumber;
                            // The tags text is split on commas with empty entries removed, and no
                            // trimming. For example, "a,,b" gives ["a","b"], while "a, b" gives
                            // ["a"," b"]. A null text gives an empty list.
                            _config.TagList = TagsList?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                                              ?? Enumerable.Empty<string>().ToList();
                            _config.IsBonusesUse = IsBonusesUse;
                            _config.PrintAdditionalInformation = PrintAdditionalInformation;

                            _config.DarkMode = DarkMode;
                            _config.IsAcceptManualCheckIn = IsAcceptManualCheckIn;
                            _config.HideLoyaltyButton = HideLoyaltyButton;
                            _config.SendNomenclatureById = SendNomenclatureById;
                            _config.PluginDisabled = PluginDisabled;
                            _config.SkipCheckinWindow = SkipActionChoice;
                            // The success notice and the closing of the view happen only after
                            // Save returns without an exception.
                            _configurationService.Save(_config);
                            _dialogService.ShowNotification("Настройка завершена успешно".ToUpper(), "Теперь вы можете использовать возможности системы лояльности SailPlay на iiko", "хорошо".ToUpper());
                            Dispatcher.Invoke(Close);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Ошибка при сохранении конфигурации", ex.Message);
                            _dialogService.ShowNotification("Ошибка", "Не удалось сохранить конфигурацию: " + ex.Message, "Назад");
                        }
                    }
                    else
                    {
                        _dialogService.ShowNotification("Ошибка", "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.", "Назад");
                    }
                }
                else
                {
                    _dialogService.ShowNotification("Ошибка", $"Не корректно указана настройка количества символов для номера карты {RangeCountCharCardNumber}, допустимы только цифры, диапазон указывается через '-'", "Назад");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }
        /// <summary>
        /// Runs SaveConfig in a task. All of its exceptions are caught inside the method, so the
        /// command completes normally even when the save fails.
        /// </summary>
        private IObservable<Unit> SaveConfigObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(SaveConfig), RxApp.MainThreadScheduler);
        }

        public string UrlPathSegment { get; }
        public IScreen HostScreen { get; }

        private void Close()
        {
            (HostScreen as AppRouterScreen)?.View.Close();
        }
    }
}
