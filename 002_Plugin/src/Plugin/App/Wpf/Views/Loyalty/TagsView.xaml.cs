/*
 * Code-behind for a WPF control that shows the view model's tags. On activation it binds the tag
 * list, toggles a loading border from the load command's executing state, and shows either the
 * list or a no-tags message. Loading itself begins when the control raises Loaded.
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
	/// Логика взаимодействия для TagsView.xaml
	/// </summary>
	public partial class TagsView : IViewFor<TagsViewModel>
	{
		#region Fields

		/// <summary>
		/// Backs ViewModel as a dependency property, so it can be set or bound in XAML.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty =
		  DependencyProperty.Register(nameof(ViewModel), typeof(TagsViewModel), typeof(TagsView));

		#endregion


		#region Properties

		public TagsViewModel ViewModel
		{
			get => (TagsViewModel)GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object? IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (TagsViewModel)value;
		}

		#endregion


		#region Constructor

		public TagsView()
		{
			InitializeComponent();

			// Everything bound here is released through the disposable when the view deactivates,
			// including the view model's own subscriptions.
			this.WhenActivated(disposable =>
			{
				this.OneWayBind(ViewModel,
					x => x.Tags,
					x => x.TagsItemsControl.ItemsSource)
					.DisposeWith(disposable);

				this.WhenAnyObservable(x => x.ViewModel.LoadTagsCommand.IsExecuting)
					.BindTo(this, x => x.LoadingTagsBorder.Visibility, new TrueToVisibleConverter())
					.DisposeWith(disposable);

				// This and the next binding use opposite tests, so exactly one of the message and
				// the list is visible.
				this.OneWayBind(ViewModel,
					x => x.Tags,
					x => x.NoTagsTextBlock.Visibility,
					x => x != null && x.Any()
						? Visibility.Collapsed
						: Visibility.Visible)
					.DisposeWith(disposable);

				this.OneWayBind(ViewModel,
					x => x.Tags,
					x => x.TagsItemsControl.Visibility,
					x => x != null && x.Any()
						? Visibility.Visible
						: Visibility.Collapsed)
					.DisposeWith(disposable);
				
				ViewModel.InitSubscriptions(disposable);
			});

			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}

		#endregion


		#region Methods

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The load is started without being awaited, so the handler returns at once.
			ViewModel.LoadTagsCommand.Execute().RunAsync(CancellationToken.None);
		}

		#endregion
	}
}
