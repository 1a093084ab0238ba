/*
 * Code-behind for the main SailPlay settings form. It covers the server, PIN code, store
 * department id and key, the card number length range, the tags list and the self check-in QR
 * template as text boxes. A set of check boxes holds the on/off options, from bonus use and dark
 * mode to disabling the plug-in. Each activation binds every field both ways to
 * SailPlayConfiguratorViewModel and binds the save, close and order-handling-settings buttons to
 * commands. It then lets the view model start its subscriptions under the same disposable, so all
 * of it ends on deactivation.
 */
using System.Reactive.Disposables;
using System.Windows;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views.Settings
{
	/// <summary>
	/// Логика взаимодействия для SailPlayConfiguratorView.xaml
	/// </summary>
	public partial class SailPlayConfiguratorView : IViewFor<SailPlayConfiguratorViewModel>
	{
		public static readonly DependencyProperty ViewModelProperty =
		  DependencyProperty.Register(nameof(ViewModel), typeof(SailPlayConfiguratorViewModel), typeof(SailPlayConfiguratorView));

		public SailPlayConfiguratorViewModel ViewModel
		{
			get => (SailPlayConfiguratorViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (SailPlayConfiguratorViewModel)value;
		}

		public SailPlayConfiguratorView()
		{
			InitializeComponent();

			this.WhenActivated(disposable =>
			{
				// Two-way bindings: a change typed in a box reaches the view model, and a value
				// the view model sets or loads shows up in the box.
				this.Bind(ViewModel, x => x.Server, x => x.ServerTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.PinCode, x => x.PinCodeTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.StoreDepartmentId, x => x.StoreDepartmentIdTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.StoreDepartmentKey, x => x.StoreDepartmentKeyTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.RangeCountCharCardNumber, x => x.RangeCountCharCardNumberTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.TagsList, x => x.TagsListTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SelfCheckinQrTemplate, x => x.SelfCheckinQrTemplateTextBox.Text).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.IsBonusesUse, x => x.IsBonusesUseCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.PrintAdditionalInformation, x => x.PrintAdditionalInformationCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SkipActionChoice, x => x.SkipActionChoiceCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.DarkMode, x => x.DarkModeCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.IsAcceptManualCheckIn, x => x.IsAcceptManualCheckInCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SendNomenclatureById, x => x.SendNomenclatureByIdCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.HideLoyaltyButton, x => x.HideLoyaltyButtonCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.SelfCheckInEnabled, x => x.SelfCheckInEnabledCheckBox.IsChecked).DisposeWith(disposable);
				this.Bind(ViewModel, x => x.PluginDisabled, x => x.PluginDisabledCheckBox.IsChecked).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.SaveConfigCommand, x => x.SaveButton).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);
				this.BindCommand(ViewModel, x => x.OpenOrderHandlingSettingsCommand, x => x.OpenOrderHandlingSettingsButton).DisposeWith(disposable);

				// Called only after the bindings exist, so the view model's subscriptions start
				// with the form already connected. A null ViewModel at activation throws here.
				ViewModel.InitSubscriptions(disposable);
			});

			// Null-conditional on both the locator and the service, so the theme is skipped when
			// no ResourceService is registered. It comes after InitializeComponent because it
			// works on the Resources the XAML created.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}
	}
}
