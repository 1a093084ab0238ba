/*
 * Code-behind for the guest check-in dialog, which ReactiveUI connects to GuestCheckinViewModel.
 * The view model is stored in a dependency property, so XAML and the IViewFor members read and
 * write the same value. On each activation, the phone and card text boxes are bound both ways.
 * Their enabled state, the status panel and the busy overlay follow the view model, and the two
 * buttons run its commands. The view model's own subscriptions then start, and all of these are
 * disposed when the view deactivates.
 */
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty
{
	/// <summary>
	/// Логика взаимодействия для GuestCheckinView.xaml
	/// </summary>
	public partial class GuestCheckinView : IViewFor<GuestCheckinViewModel>
	{
		/// <summary>
		/// Registered with no default metadata, so ViewModel stays null until the host or
		/// ReactiveUI assigns it.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty =
		  DependencyProperty.Register(nameof(ViewModel), typeof(GuestCheckinViewModel), typeof(GuestCheckinView));

		public GuestCheckinViewModel ViewModel
		{
			get => (GuestCheckinViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Non-generic member that ReactiveUI uses; assigning an object of any other type throws
		/// InvalidCastException at the cast.
		/// </summary>
		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (GuestCheckinViewModel)value;
		}

		public GuestCheckinView()
		{
			InitializeComponent();

			this.WhenActivated(disposable =>
			{
				this.Bind(ViewModel, x => x.Phone, x => x.PhoneInput.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.Card, x => x.CardInput.Text).DisposeWith(disposable);
				this.OneWayBind(ViewModel, x => x.IsAcceptManualCheckIn, x => x.PhoneInput.IsEnabled).DisposeWith(disposable);
				this.OneWayBind(ViewModel, x => x.IsAcceptManualCheckIn, x => x.CardInput.IsEnabled).DisposeWith(disposable);
				this.OneWayBind(ViewModel, x => x.StatusText, x => x.CheckinStatusPanel.Text).DisposeWith(disposable);
				this.OneWayBind(ViewModel, x => x.State, x => x.CheckinStatusPanel.State).DisposeWith(disposable);
				// The converter maps IsBusy to Visible when true and Collapsed when false, so a
				// hidden overlay takes no layout space.
				this.OneWayBind(ViewModel, x => x.IsBusy, x => x.CheckinWaitBorder.Visibility, x => x ? Visibility.Visible : Visibility.Collapsed).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.CheckinCommand, x => x.CheckinButton).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);

				// Runs after the bindings and receives the activation's CompositeDisposable, so
				// the view model's subscriptions end with them. ViewModel must already be set when
				// the view activates, or this call throws NullReferenceException.
				ViewModel.InitSubscriptions(disposable);
			});

			// Both lookups are null-conditional, so without a registered ResourceService the theme
			// is simply not applied. It runs after InitializeComponent so that the XAML resources
			// already exist.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}
	}
}
