// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.ViewModels): the routing screen of a dialog window.
using System.Reactive.Concurrency;
using System.Windows;
using Autofac;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels
{
    public class AppRouterScreen : ReactiveObject, IScreen
    {
        // object, not Window: the type must load where WPF is missing (headless runs check "screen as AppRouterScreen")
        private object _view;

        public AppRouterScreen(ILifetimeScope scope, IScheduler scheduler = null)
        {
            Scope = scope;
            Router = new RoutingState(scheduler);
        }

        public RoutingState Router { get; }

        public Window View
        {
            get => (Window)_view;
            set => _view = value;
        }

        internal ILifetimeScope Scope { get; }
    }
}
