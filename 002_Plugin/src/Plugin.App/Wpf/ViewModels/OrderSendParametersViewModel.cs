/*
 * Edits and saves the order-sending rules of the remote plugin configuration: whether hall orders,
 * delivery orders and deliveries without a source are sent, plus a list of allowed source names.
 * The constructor builds the commands and starts LoadConfigCommand at once, which fills _config
 * and the bound properties. Save copies those properties back into that same _config object and
 * stores it, but only after an admin check. Add and remove edit the source list in place.
 * InitSubscriptions must be called with a disposable bag so that command exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Abstraction.ModalDialogApi;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.ViewModels
{
    public class OrderSendParametersViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger
    {
        /// <summary>
        /// Its token is passed to the initial LoadConfigCommand run started in the constructor.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// Set by LoadConfig and mutated in place by SaveConfig. It stays null until the first load
        /// has run.
        /// </summary>
        private SailPlayPluginConfig _config;

        [Reactive]
        public bool SendHallOrders { get; set; }

        [Reactive]
        public bool SendDeliveryOrders { get; set; }

        [Reactive]
        public bool SendDeliveryOrdersWithoutSource { get; set; }

        [Reactive]
        public string SourceForSending { get; set; }

        [Reactive]
        public ObservableCollection<string> SourceForSendingList { get; set; }
        /// <summary>
        /// Casts HostScreen to AppRouterScreen, so any other IScreen implementation throws here. It
        /// is used to marshal window and dialog calls from SaveConfig, which runs off the UI
        /// thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher => ((AppRouterScreen) HostScreen).View.Dispatcher;

        public string UrlPathSegment => "SailPlayConfiguratorView";

        public IScreen HostScreen { get; }
        public IViewManager ViewManager { get; }
        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public ReactiveCommand<string, Unit> RemoveSourceCommand { get; }

        public ReactiveCommand<Unit, Unit> AddSourceCommand { get; }

#pragma warning disable CA1062
        /// <summary>
        /// Runs on the UI scheduler because it mutates a bound collection and property.
        /// </summary>
        public IObservable<Unit> AddTerminal()
        {
            return Observable.Start(() =>
            {
                // Duplicates are skipped by exact ordinal comparison. With the list ["A"],
                // entering "A" leaves the list unchanged, while "a" is added as a separate entry.
                if (!SourceForSendingList.Any(item => item == SourceForSending))
                {
                    SourceForSendingList.Add(SourceForSending);
                }

                // Clearing the text also disables AddSourceCommand through its WhenAnyValue guard,
                // because an empty string fails the IsNullOrWhiteSpace check.
                SourceForSending = string.Empty;
            }, RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> LoadConfig()
        {
            return Observable.Start(() =>
            {
                _config = _configurationService.Get();
                SendHallOrders = _config.OrderHandlingRule.SendingHallOrders;
                SendDeliveryOrders = _config.OrderHandlingRule.SendingDeliveryOrders;
                SendDeliveryOrdersWithoutSource = _config.OrderHandlingRule.SendingDeliveryWithoutSource;
                // A null source list from the stored config becomes an empty collection, so the
                // add and remove commands never see null. The whole collection is replaced rather
                // than cleared, and [Reactive] notifies the bindings of the new instance.
                SourceForSendingList = new ObservableCollection<string>(_config.OrderHandlingRule.SourcesForSendig ?? new List<string>());
            }, RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> Close()
        {
            return Observable.Start(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    ((AppRouterScreen) HostScreen).View.Close();
                });
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Runs on a thread-pool task via SaveConfigObservable, hence the Dispatcher.Invoke calls.
        /// If the first load has not yet set _config, the inner catch logs the resulting exception
        /// and shows the error notification. The window is closed only after Save returns without
        /// throwing.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                if (ViewManager.CheckAdminPermission())
                {
                    try
                    {
                        _config.OrderHandlingRule.SendingHallOrders = SendHallOrders;
                        _config.OrderHandlingRule.SendingDeliveryOrders = SendDeliveryOrders;
                        _config.OrderHandlingRule.SendingDeliveryWithoutSource = SendDeliveryOrdersWithoutSource;
                        // Stores a snapshot copy, so later edits to the bound collection do not
                        // alter the saved config object.
                        _config.OrderHandlingRule.SourcesForSendig = SourceForSendingList.ToList();
                        _configurationService.Save(_config);
                        _dialogService.ShowNotification("Настройка завершена успешно".ToUpper(), "Настройки отправки заказов применены", "хорошо".ToUpper());
                        Dispatcher.Invoke(() =>
                        {
                            ((AppRouterScreen) HostScreen).View.Close();
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                        _dialogService.ShowNotification("Ошибка", "Не удалось сохранить настройки отправки заказов: " + ex.Message, "Назад");
                    }
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        _dialogService.ShowNotification("Ошибка", "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.", "Назад");
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures of the permission check or of the dispatcher calls are only logged; the
                // user sees no message.
                _logger.Error(ex, ex.Message);
            }
        }
#pragma warning restore CA1062
        public IObservable<Unit> SaveConfigObservable()
        {
            // SaveConfig handles its own errors, so failures in it reach ThrownExceptions only if
            // the outer catch rethrows, which it does not.
            return Observable.StartAsync(() => Task.Factory.StartNew(SaveConfig), 
                RxApp.MainThreadScheduler);
        }
        
        public OrderSendParametersViewModel(ILogger logger, IDialogService dialogService, 
            RemoteConfigurationService<SailPlayPluginConfig> configurationService, IViewManager viewManager, IScreen screen)
        {
            HostScreen = screen;
            _configurationService = configurationService;
            ViewManager = viewManager;
            _logger = logger;
            _dialogService = dialogService;
            LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfigObservable);  
            CloseCommand = ReactiveCommand.CreateFromObservable(Close);
            // Remove deletes the first equal entry and does nothing when the item is absent.
            RemoveSourceCommand = ReactiveCommand.Create<string>(item =>
            {
                SourceForSendingList.Remove(item);
            });
            // The command's executability follows SourceForSending, so whitespace-only input can
            // never be added.
            AddSourceCommand = ReactiveCommand.CreateFromObservable(AddTerminal, this
                .WhenAnyValue(x => x.SourceForSending)
                .Select(x => !string.IsNullOrWhiteSpace(x)));
            
            // Loading starts as soon as the view model is constructed, before any view calls
            // InitSubscriptions.
            LoadConfigCommand
                .Execute()
                .RunAsync(_tokenSource.Token);
        }

        /// <summary>
        /// Routes each command's ThrownExceptions to the logger. RemoveSourceCommand is not
        /// subscribed here. The subscriptions end when the supplied CompositeDisposable is
        /// disposed.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            LoadConfigCommand
                .ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
            
            SaveConfigCommand
                .ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
            
            CloseCommand
                .ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
            
            AddSourceCommand
                .ThrownExceptions
                .Subscribe(ex =>
                {
                    _logger.Error(ex, ex.Message);
                })
                .DisposeWith(disposables);
        }
    }
}
