/*
 * Shows a loyalty customer's profile and points balance, and lets the user apply points or a
 * promocode through commands on LoyaltyViewModel. The constructor keeps the configuration service
 * and logger and hooks preview mouse and touch logging. It then registers, inside WhenActivated,
 * every binding between the view and the VM, and all of them are disposed together when the view
 * deactivates. The same disposable is then given to ViewModel.InitSubscriptions. The Loaded
 * handler reads the remote configuration to show or collapse the points block, and the input
 * handler logs any input that arrives before the VM reports IsReady.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Converters.Presenters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Serilog;
using Splat;
using ILogger = Serilog.ILogger;

namespace Plugin.App.Wpf.Views.Loyalty
{
	/// <summary>
	/// Логика взаимодействия для LoyaltyView.xaml
	/// </summary>
	public partial class LoyaltyView : UserControl, IViewFor<LoyaltyViewModel>
	{
		/// <summary>
		/// Backs the ViewModel property below, so the VM can also be set through WPF binding or
		/// XAML.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty =
			DependencyProperty.Register("ViewModel", typeof(LoyaltyViewModel), typeof(LoyaltyView));

		/// <summary>
		/// Only read in UserControl_Loaded, where Get() is called on each load, so the current
		/// IsBonusesUse value decides visibility.
		/// </summary>
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		private readonly ILogger _logger;

		public LoyaltyView(
			RemoteConfigurationService<SailPlayPluginConfig> configurationService,
			ILogger logger)
		{
			InitializeComponent();

			_configurationService = configurationService;

			_logger = logger;
			// GetHashCode serves as an instance id so view and VM log lines can be matched up.
			_logger.Debug("Создан LoyaltyView {ViewId}.", GetHashCode());

			// Диагностика касаний до готовности окна.
			PreviewMouseDown += LogInputBeforeReady;
			// Preview events tunnel before child controls see the input, and the handler never
			// sets Handled, so buttons still receive the click or touch.
			PreviewTouchDown += LogInputBeforeReady;

			// The body runs on every activation; everything added to disposable is torn down on
			// deactivation, so reactivating does not stack duplicate bindings.
			this.WhenActivated(disposable =>
			{
				_logger.Debug(
					"LoyaltyView {ViewId} активирован (VM {VmId}). Промокод в VM: '{Promocode}', в инпуте: '{InputText}'.",
					GetHashCode(),
					ViewModel?.GetHashCode(),
					ViewModel?.EnteredPromocode,
					PromocodeInput.Text);

				this
					.OneWayBind(
						ViewModel,
						x => x.FirstName,
						x => x.FirstNameTextBlock.Text)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.PointsButtonText,
						x => x.ApplyPointsButton.Content)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.BirthDay,
						x => x.BirthDayTextBlock.Text)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.Email,
						x => x.EmailTextBlock.Text)
					.DisposeWith(disposable);

				// PhonePresenter.Convert formats the raw phone value before it reaches the text
				// block.
				this
					.OneWayBind(
						ViewModel,
						x => x.Phone,
						x => x.PhoneTextBlock.Text,
						new PhonePresenter().Convert)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.PointsBalance,
						x => x.PointsBalanceTextBlock.Text)
					.DisposeWith(disposable);

				// Two-way binding, so text typed here updates EnteredPromocode and VM changes
				// overwrite the input.
				this
					.Bind(
						ViewModel,
						x => x.EnteredPromocode,
						x => x.PromocodeInput.Text)
					.DisposeWith(disposable);

				// WhenAnyValue also emits the current text on subscribe, so the first log line
				// shows the starting value.
				PromocodeInput
					.WhenAnyValue(
						x => x.Text)
					.Subscribe(text => _logger.Debug(
						"Инпут промокода в LoyaltyView {ViewId}: '{InputText}' (VM {VmId}, промокод в VM: '{Promocode}').",
						GetHashCode(),
						text,
						ViewModel?.GetHashCode(),
						ViewModel?.EnteredPromocode))
					.DisposeWith(disposable);

				this
					.BindCommand(
						ViewModel,
						x => x.BackCommand,
						x => x.BackButton)
					.DisposeWith(disposable);

				// The continue button runs CloseCommand.
				this
					.BindCommand(
						ViewModel,
						x => x.CloseCommand,
						x => x.ContinueButton)
					.DisposeWith(disposable);

				this
					.BindCommand(
						ViewModel,
						x => x.ApplyPointsCommand,
						x => x.ApplyPointsButton)
					.DisposeWith(disposable);

				this
					.BindCommand(
						ViewModel,
						x => x.ApplyPromocodeCommand,
						x => x.ApplyPromocodeButton)
					.DisposeWith(disposable);

				// Hidden rather than Collapsed keeps the control's layout space while it is
				// invisible.
				this
					.OneWayBind(
						ViewModel,
						x => x.WindowVisible,
						x => x.LoaltyUserControl.Visibility,
						x => x ? Visibility.Visible : Visibility.Hidden)
					.DisposeWith(disposable);

				// A null or empty status text falls back to a hint asking the user to enter a
				// promocode and press Apply.
				this
					.OneWayBind(
						ViewModel,
						x => x.PromoCodeStatusText,
						x => x.PromoCodeStatusPanel.Text,
						x => !string.IsNullOrEmpty(x) ? x : "Введите промокод\nи нажмите кнопку «Применить»")
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.PromocodeState,
						x => x.PromoCodeStatusPanel.State)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.PointsStatusText,
						x => x.PointsStatusPanel.Text,
						x => !string.IsNullOrEmpty(x) ? x : "Нажмите на кнопку «Списать»")
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						x => x.PointsState,
						x => x.PointsStatusPanel.State)
					.DisposeWith(disposable);

				// Enabled only for a positive MaxPoints; for example, 0 disables the button.
				this
					.OneWayBind(
						ViewModel,
						vm => vm.MaxPoints,
						v => v.ApplyPointsButton.IsEnabled,
						(maxPoints) => maxPoints > 0)
					.DisposeWith(disposable);


				// На время загрузки полностью скрываем контрол — иначе на кассе пользователь
				// увидит пустую рамку с пустыми полями, пока идёт загрузка.
				this
					.WhenAnyObservable(x => x.ViewModel.LoadCommand.IsExecuting)
					.BindTo(
						this,
						x => x.Visibility,
						null,
						new TrueToHiddenConverter())
					.DisposeWith(disposable);


				// The points button and promo grid are collapsed offline, while the offline tags
				// and actions borders are shown instead.
				this
					.OneWayBind(
						ViewModel,
						vm => vm.OfflineMode,
						v => v.ApplyPointsButton.Visibility,
						isOffline => isOffline ? Visibility.Collapsed : Visibility.Visible)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						vm => vm.OfflineMode,
						v => v.PromoGrid.Visibility,
						isOffline => isOffline ? Visibility.Collapsed : Visibility.Visible)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						vm => vm.OfflineMode,
						v => v.OfflineTagsBorder.Visibility,
						isOffline => isOffline ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(disposable);

				this
					.OneWayBind(
						ViewModel,
						vm => vm.OfflineMode,
						v => v.OfflineActionsBorder.Visibility,
						isOffline => isOffline ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(disposable);

				// Offline shows "---"; online it reads PointsBalance only when OfflineMode
				// changes, and later balance changes arrive through the earlier PointsBalance
				// binding.
				this
					.OneWayBind(
						ViewModel,
						vm => vm.OfflineMode,
						v => v.PointsBalanceTextBlock.Text,
						isOffline => isOffline ? "---" : ViewModel.PointsBalance.ToString())
					.DisposeWith(disposable);

				// Теги и акции создаются в фоне (LoadTags, LoadMarketingActions): их представления ставятся в окно через диспетчер.
				this
					.WhenAnyValue(x => x.ViewModel.TagsVM)
					.Subscribe(vm => Dispatcher.Invoke(() => TagsHost.Content = vm == null ? null : new TagsView { ViewModel = vm }))
					.DisposeWith(disposable);

				// Same pattern as the tags host: a null VM clears the host, otherwise a new view
				// is built on the UI thread.
				this
					.WhenAnyValue(x => x.ViewModel.MarketingActionsVM)
					.Subscribe(vm => Dispatcher.Invoke(() => MarketingActionsHost.Content = vm == null ? null : new MarketingActionsView { ViewModel = vm }))
					.DisposeWith(disposable);

				// Called last, after the view's bindings exist. ViewModel is dereferenced without
				// a null check, so it must be set before activation.
				ViewModel.InitSubscriptions(disposable);
			});

			// Runs once per construction, outside activation; if no ResourceService is registered,
			// the theme step is skipped.
			Locator.Current
				?.GetService<ResourceService>()
				?.SetTheme(Resources);
		}

		/// <summary>
		/// Логирует пользовательский ввод, полученный окном до того, как ViewModel готов,
		/// вместе с источником и координатами касания.
		/// </summary>
		private void LogInputBeforeReady(object sender, InputEventArgs e)
		{
			// A null ViewModel counts as not ready, so input arriving before the VM is assigned is
			// logged.
			if (ViewModel?.IsReady ?? false)
			{
				// Штатный сценарий, ничего не выводим.
				return;
			}

			// Stays at 0:0 for input arguments that are neither mouse nor touch.
			Point position = default(Point);
			if (e is MouseEventArgs mouseEvent)
			{
				// Coordinates are relative to this control.
				position = mouseEvent.GetPosition((IInputElement)this);
			}
			else if (e is TouchEventArgs touchEvent)
			{
				position = touchEvent.GetTouchPoint((IInputElement)this).Position;
			}

			// The exception is only passed to the logger to mark the entry as an error; it is
			// never thrown.
			_logger.Error(
				new InvalidOperationException("Окно лояльности получило пользовательский ввод до завершения загрузки."),
				"Окно лояльности получило ввод {InputEvent} до завершения загрузки. View {ViewId}, VM {VmId}, источник {SourceType}, позиция {X}:{Y}.",
				e.RoutedEvent?.Name,
				GetHashCode(),
				ViewModel?.GetHashCode(),
				e.OriginalSource?.GetType().FullName,
				position.X,
				position.Y);
		}

		public LoyaltyViewModel ViewModel
		{
			get => (LoyaltyViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Lets ReactiveUI set the VM as an object; any value that is not a LoyaltyViewModel fails
		/// the cast.
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (LoyaltyViewModel)value;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			_logger.Debug(
				"Событие Loaded в LoyaltyView {ViewId} (VM {VmId}). Промокод в VM: '{Promocode}', в инпуте: '{InputText}'.",
				GetHashCode(),
				ViewModel?.GetHashCode(),
				ViewModel?.EnteredPromocode,
				PromocodeInput.Text);

			// Evaluated on every Loaded event, so the points block reflects the configuration at
			// that moment.
			if (_configurationService.Get().IsBonusesUse)
			{
				PointsGrid.Visibility = Visibility.Visible;
			}
			else
			{
				PointsGrid.Visibility = Visibility.Collapsed;
			}
		}
	}
}
