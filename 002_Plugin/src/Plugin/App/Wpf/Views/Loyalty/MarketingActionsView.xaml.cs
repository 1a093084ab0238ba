/*
 * Code-behind for a WPF control that lists marketing actions from its view model. While the view
 * is active, it binds the list, shows a loading border while the load command runs, and switches
 * between the list and a no-actions message. The Loaded handler starts that load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Plugin.Sdk.Wpf.Converters;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Loyalty
{
	/// <summary>
	/// Логика взаимодействия для MarketingActionsView.xaml
	/// </summary>
	public partial class MarketingActionsView : IViewFor<MarketingActionsViewModel>
	{
		#region Fields

		public static readonly DependencyProperty ViewModelProperty =
		  DependencyProperty.Register(nameof(ViewModel), typeof(MarketingActionsViewModel), typeof(MarketingActionsView));

		#endregion


		#region Properties

		public MarketingActionsViewModel ViewModel
		{
			get => (MarketingActionsViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		/// <summary>
		/// Non-generic IViewFor access used by ReactiveUI; assigning an object of another type
		/// fails at the cast.
		/// </summary>
		object? IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (MarketingActionsViewModel)value;
		}

		#endregion


		#region Constructor

		public MarketingActionsView()
		{
			InitializeComponent();

			// Bindings made here are disposed on deactivation; ViewModel must already be set,
			// since InitSubscriptions is called on it directly.
			this.WhenActivated(disposable =>
			{
				this.OneWayBind(ViewModel,
					x => x.MarketingActions,
					x => x.MarketingActionsItemsControl.ItemsSource)
					.DisposeWith(disposable);

				this.WhenAnyObservable(x => x.ViewModel.LoadMarketingActionsCommand.IsExecuting)
					.BindTo(this, x => x.LoadingMarketingActionsBorder.Visibility, new TrueToVisibleConverter())
					.DisposeWith(disposable);

				// Null and empty count alike: zero items shows the message and collapses the list,
				// one item does the reverse.
				this.OneWayBind(ViewModel,
					x => x.MarketingActions,
					x => x.NoMarketingActionsTextBlock.Visibility,
					x => x != null && x.Any()
						? Visibility.Collapsed
						: Visibility.Visible)
					.DisposeWith(disposable);

				this.OneWayBind(ViewModel,
					x => x.MarketingActions,
					x => x.MarketingActionsItemsControl.Visibility,
					x => x != null && x.Any()
						? Visibility.Visible
						: Visibility.Collapsed)
					.DisposeWith(disposable);
				
				ViewModel.InitSubscriptions(disposable);
			});

			// The theme is applied only when a ResourceService is registered.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}

		#endregion


		#region Methods

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			ViewModel.LoadMarketingActionsCommand.Execute().RunAsync(CancellationToken.None);
		}

		#endregion
	}
}
