// Stand-in for the maker's WPF SDK: the ReactiveUI.Wpf services the views need (activation, dependency-property changes, bool -> Visibility).
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using Plugin.Sdk.Wpf.Converters;
using ReactiveUI;
using Splat;

namespace Plugin.Sdk.Wpf.Abstraction.ModalDialogApi
{
    internal static class WpfPlatform
    {
        private static readonly object Sync = new object();
        private static bool _registered;

        internal static void Register()
        {
            lock (Sync)
            {
                if (_registered)
                    return;
                Locator.CurrentMutable.RegisterConstant<IActivationForViewFetcher>(new ActivationFetcher());
                Locator.CurrentMutable.RegisterConstant<ICreatesObservableForProperty>(new DependencyPropertyObservable());
                Locator.CurrentMutable.RegisterConstant<IBindingTypeConverter>(new TrueToVisibleConverter());
                _registered = true;
            }
        }

        private class ActivationFetcher : IActivationForViewFetcher
        {
            public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

            public IObservable<bool> GetActivationForView(IActivatableView view)
            {
                if (!(view is FrameworkElement element))
                    return Observable.Empty<bool>();
                var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Loaded += h, h => element.Loaded -= h).Select(_ => true);
                var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Unloaded += h, h => element.Unloaded -= h).Select(_ => false);
                return loaded.Merge(unloaded).StartWith(element.IsLoaded).DistinctUntilChanged();
            }
        }

        private class DependencyPropertyObservable : ICreatesObservableForProperty
        {
            public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
            {
                return !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && FindProperty(type, propertyName) != null ? 6 : 0;
            }

            public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
            {
                var descriptor = DependencyPropertyDescriptor.FromProperty(FindProperty(sender.GetType(), propertyName), sender.GetType());
                return Observable.Create<IObservedChange<object, object>>(observer =>
                {
                    EventHandler handler = (s, e) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
                    descriptor.AddValueChanged(sender, handler);
                    return () => descriptor.RemoveValueChanged(sender, handler);
                });
            }

            private static DependencyProperty FindProperty(Type type, string propertyName)
            {
                return type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                    ?.GetValue(null) as DependencyProperty;
            }
        }
    }
}
