// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Services): dialog service resolving view models from PluginContext.Container.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Features.ResolveAnything;
using Plugin.Sdk.Wpf.Abstraction.ModalDialogApi;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Sdk.Wpf.Services
{
    // No WPF types here: the service is built and used in headless runs; only ModalWindows touches WPF.
    public class DialogService : IDialogService
    {
        private static readonly Lazy<bool> WpfAvailable = new Lazy<bool>(() =>
            Type.GetType("System.Windows.Window, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") != null);

        private readonly object _sync = new object();
        private ILifetimeScope _root;
        private ILifetimeScope _scope;

        public void ShowDialog<TViewModel>(ProcessAttachingType attachingType = ProcessAttachingType.Process, object owner = null, params Parameter[] parameters)
            where TViewModel : IRoutableViewModel
        {
            if (!WpfAvailable.Value)
            {
                // Headless run: the window (its view model drives WPF's dispatcher) is only announced.
                RootScope.Resolve<IOperationService>().AddNotificationMessage($"Окно {typeof(TViewModel).Name} открыто (WPF недоступен)");
                return;
            }
            ModalWindows.ShowView(Scope, typeof(TViewModel), attachingType, parameters);
        }

        public TViewModel Navigate<TViewModel>(IScreen screen, params Parameter[] parameters) where TViewModel : IRoutableViewModel
        {
            var scope = (screen as AppRouterScreen)?.Scope ?? Scope;
            var viewModel = (TViewModel)ViewResolver.ResolveViewModel(scope, typeof(TViewModel), screen, parameters);
            screen.Router.Navigate.Execute(viewModel)
                .Subscribe(_ => { }, ex => Log.Error(ex, "Ошибка навигации на {ViewModel}", typeof(TViewModel).Name));
            return viewModel;
        }

        public void ShowNotification(string title, string message, string buttonText)
        {
            if (WpfAvailable.Value)
            {
                ModalWindows.ShowMessage(title, message, buttonText);
                return;
            }

            var viewManager = PluginContext.Container?.ResolveOptional<IViewManager>();
            if (viewManager != null)
                viewManager.ShowOkPopup(title, message);
            else
                RootScope.Resolve<IOperationService>().AddNotificationMessage($"{title}: {message}");
        }

        public bool ShowYesNo(string title, string message, string yesText, string noText)
        {
            if (WpfAvailable.Value)
                return ModalWindows.ShowMessage(title, message, yesText, noText) == 0;

            var viewManager = PluginContext.Container?.ResolveOptional<IViewManager>()
                ?? throw new InvalidOperationException($"Нельзя задать вопрос «{title}»: нет WPF и IViewManager в контейнере.");
            return viewManager.ShowYesNoPopup(title, $"{message}\n(Да: {yesText}, Нет: {noText})");
        }

        private static ILifetimeScope RootScope =>
            PluginContext.Container ?? throw new InvalidOperationException("PluginContext.Container не задан.");

        // Child of the plug-in's container that can also build unregistered views and view models.
        private ILifetimeScope Scope
        {
            get
            {
                var root = RootScope;
                lock (_sync)
                {
                    if (!ReferenceEquals(_root, root))
                    {
                        _scope = ViewResolver.CreateScope(root);
                        _root = root;
                    }

                    return _scope;
                }
            }
        }
    }

    internal static class ViewResolver
    {
        private static readonly ConcurrentDictionary<Type, Type> ViewTypes = new ConcurrentDictionary<Type, Type>();

        internal static ILifetimeScope CreateScope(ILifetimeScope parent)
        {
            return parent.BeginLifetimeScope(builder => builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(
                type => typeof(IRoutableViewModel).IsAssignableFrom(type) || typeof(IViewFor).IsAssignableFrom(type))));
        }

        internal static IRoutableViewModel ResolveViewModel(ILifetimeScope scope, Type viewModelType, IScreen screen, IEnumerable<Parameter> parameters)
        {
            var all = (parameters ?? Enumerable.Empty<Parameter>()).Append(new TypedParameter(typeof(IScreen), screen));
            return (IRoutableViewModel)scope.Resolve(viewModelType, all);
        }

        internal static IViewFor ResolveView(ILifetimeScope scope, object viewModel)
        {
            var viewType = ViewTypes.GetOrAdd(viewModel.GetType(), FindViewType)
                ?? throw new InvalidOperationException($"Не найдено представление IViewFor<{viewModel.GetType().Name}>.");
            var view = (IViewFor)scope.Resolve(viewType);
            view.ViewModel = viewModel;
            return view;
        }

        private static Type FindViewType(Type viewModelType)
        {
            var viewFor = typeof(IViewFor<>).MakeGenericType(viewModelType);
            return AppDomain.CurrentDomain.GetAssemblies()
                .OrderBy(a => a == viewModelType.Assembly ? 0 : 1)
                .SelectMany(LoadableTypes)
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && viewFor.IsAssignableFrom(t));
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
