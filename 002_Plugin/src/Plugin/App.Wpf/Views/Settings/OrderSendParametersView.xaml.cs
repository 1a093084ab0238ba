/*
 * Code-behind for the settings view that picks which orders are sent: hall orders, delivery orders
 * and delivery orders without a source, plus an editable list of accepted sources. Each activation
 * binds the check boxes and the source text box both ways and the list box one way. It then binds
 * the add, remove, save and close buttons to commands and starts the view model's subscriptions.
 * Everything created inside WhenActivated is disposed on deactivation. The theme is applied once,
 * after the XAML loads.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Settings
{
	/// <summary>
	/// Логика взаимодействия для OrderSendParametersView.xaml
	/// </summary>
	public partial class OrderSendParametersView : IViewFor<OrderSendParametersViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
		  DependencyProperty.Register(nameof(ViewModel), typeof(OrderSendParametersViewModel), typeof(OrderSendParametersView));

		public OrderSendParametersViewModel ViewModel
		{
			get => (OrderSendParametersViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (OrderSendParametersViewModel)value;
		}

		public OrderSendParametersView()
		{
			InitializeComponent();

			this.WhenActivated(disposable =>
			{
				this.Bind(ViewModel, x => x.SendHallOrders, x => x.SendHallOrdersCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SendDeliveryOrders, x => x.SendDeliveryOrdersCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SendDeliveryOrdersWithoutSource, x => x.SendDeliveryOrdersWithoutSourceCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SourceForSending, x => x.SourceForSendingTextBox.Text).DisposeWith(disposable);
				this.OneWayBind(ViewModel, x => x.SourceForSendingList, x => x.SourceForSendingListBox.ItemsSource).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.AddSourceCommand, x => x.AddSourceButton).DisposeWith(disposable);
				// The remove command's parameter is the latest selected item of the list box, cast
				// with "as string". With no selection, or with a non-string item, the command
				// therefore gets null.
				this.BindCommand(ViewModel, x => x.RemoveSourceCommand, x => x.RemoveSourceButton,
					this.WhenAnyValue(x => x.SourceForSendingListBox.SelectedItem).Select(x => x as string)).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.SaveConfigCommand, x => x.SaveButton).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);

				// Called after all bindings, with the activation's disposable, so subscriptions
				// the view model opens end together with the bindings. ViewModel has to be
				// non-null by activation, or this throws.
				ViewModel.InitSubscriptions(disposable);
			});

			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}
	}
}
