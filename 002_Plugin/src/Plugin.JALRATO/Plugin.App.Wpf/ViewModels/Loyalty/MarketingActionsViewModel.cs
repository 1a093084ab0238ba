/*
 * Shows loyalty marketing actions as a list of text lines inside a routed WPF view. The
 * constructor fills the list once from the given CalcData. It does the update on the host view's
 * dispatcher and logs what came in and what was built. A ReactiveCommand runs LoadMarketingActions
 * in a task and signals completion on the main-thread scheduler. Errors from that command reach
 * the log only after InitSubscriptions has been called.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Clients.SailPlay.ResponceContent;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;


namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    public class MarketingActionsViewModel : ReactiveObject, IRoutableViewModel, IEnableLogger, IScreen
    {

        private readonly ILogger _logger;
        private readonly CalcData _calcData;
        public MarketingActionsViewModel(CalcData calcData, ILogger logger, IViewManager viewManager, IScreen screen)
        {
            Router = new RoutingState();
            _calcData = calcData;
            _logger = logger;
            ViewManager = viewManager;
            // HostScreen has to be assigned before UpdateActionsList runs, because Dispatcher is
            // read from the AppRouterScreen view behind it.
            HostScreen = screen;
            _logger.Debug("Сработал Load из MarketingActionsViewModel | _calcData is null ?: {Calc} | _marketing_actions_applied: {@MarketingApplied} | possible_marketing_actions: {@Marketing}", _calcData == null, _calcData?.MarketingActionsApplied, _calcData?.PossibleMarketingActions);
            UpdateActionsList(calcData);
            // Dispatcher.Invoke is synchronous, so MarketingActions has already been replaced by
            // the time this log call reads it.
            _logger.Debug("Подружены маретинговые акции: {@Marketing}", MarketingActions.ToList());
            LoadMarketingActionsCommand = ReactiveCommand.CreateFromObservable(LoadMarketingActionsObservable);
            WindowVisible = true;
        }
        #region Reactive

        [Reactive] public string Phone { get; set; }
        [Reactive] public string Card { get; set; }

        [Reactive] public ObservableCollection<string> MarketingActions { get; set; }

        [Reactive] public bool WindowVisible { get; set; }

        #endregion

        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment => "MarketingActionsView";

        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> LoadMarketingActionsCommand { get; }
        /// <summary>
        /// Command errors are logged only while the subscription held in the given container is
        /// alive.
        /// </summary>
        public void InitSubscriptions(CompositeDisposable disposables)
        {
            LoadMarketingActionsCommand.ThrownExceptions.Subscribe((ex) =>
            {
                _logger.Error(ex, ex.Message);
            }).DisposeWith(disposables);
        }


        /// <summary>
        /// Replaces the whole collection rather than editing it, so the [Reactive] setter raises
        /// one change notification. Applied actions come first, then possible ones. For example,
        /// applied A and possible B give "Применилось: A", "Доступно: B". A null CalcData or a null
        /// list adds nothing, so the result may be empty but is never null.
        /// </summary>
        public void UpdateActionsList(CalcData calcData)
        {
            Dispatcher.Invoke(() =>
            {
                var applied = calcData?.MarketingActionsApplied?.Select(x => "Применилось: " + x.Name) ?? Enumerable.Empty<string>();
                var available = calcData?.PossibleMarketingActions?.Select(x => "Доступно: " + x.Name) ?? Enumerable.Empty<string>();

                MarketingActions = new ObservableCollection<string>(applied.Concat(available));
            });
        }
        public void LoadMarketingActions()
        {

        }

        /// <summary>
        /// The task is started with Task.Factory.StartNew, and completion is reported to observers
        /// on RxApp.MainThreadScheduler.
        /// </summary>
        public IObservable<Unit> LoadMarketingActionsObservable()
        {
            return Observable.StartAsync(() => Task.Factory.StartNew(LoadMarketingActions), RxApp.MainThreadScheduler);
        }

        public RoutingState Router { get; }

    }
}
