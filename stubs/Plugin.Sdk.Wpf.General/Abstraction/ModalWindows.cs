// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Abstraction.ModalDialogApi): the only code that creates WPF windows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Abstraction.ModalDialogApi
{
    public static class ModalWindows
    {
        // Resolves the view model into a new window's AppRouterScreen and shows its IViewFor<> view until the window closes.
        public static void ShowView(ILifetimeScope parentScope, Type viewModelType, ProcessAttachingType attachingType, IEnumerable<Parameter> parameters)
        {
            RunOnSta(() =>
            {
                WpfPlatform.Register();
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var window = CreateWindow(attachingType);
                    // as ReactiveUI's WPF platform does: commands and bindings report on the window's dispatcher
                    RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new DispatcherSynchronizationContext(window.Dispatcher));
                    var screen = new AppRouterScreen(scope, RxApp.MainThreadScheduler)
                        { View = window };
                    using (screen.Router.CurrentViewModel.Subscribe(vm => window.Content = vm == null ? null : ViewResolver.ResolveView(scope, vm)))
                    {
                        var viewModel = ViewResolver.ResolveViewModel(scope, viewModelType, screen, parameters);
                        screen.Router.Navigate.Execute(viewModel).Subscribe(_ => { }, ex => window.Close());
                        window.ShowDialog();
                    }
                }
            });
        }

        // Shows a message with buttons, returns the index of the pressed button (-1 when closed otherwise).
        public static int ShowMessage(string title, string message, params string[] buttons)
        {
            var pressed = -1;
            RunOnSta(() =>
            {
                var window = CreateWindow(ProcessAttachingType.Process);
                window.Title = title;
                var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                for (var i = 0; i < buttons.Length; i++)
                {
                    var index = i;
                    var button = new Button { Content = buttons[i], MinWidth = 120, MinHeight = 48, Margin = new Thickness(8, 0, 0, 0) };
                    button.Click += (s, e) => { pressed = index; window.Close(); };
                    panel.Children.Add(button);
                }

                window.Content = new StackPanel
                {
                    Margin = new Thickness(16),
                    MaxWidth = 520,
                    Children =
                    {
                        new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = message, FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) },
                        panel
                    }
                };
                window.ShowDialog();
            });
            return pressed;
        }

        private static Window CreateWindow(ProcessAttachingType attachingType)
        {
            var window = new Window
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false,
                Topmost = true
            };
            var helper = new WindowInteropHelper(window);
            if (attachingType == ProcessAttachingType.Process)
                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
            if (helper.Owner != IntPtr.Zero)
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            ListenScanner(window);
            return window;
        }

        // A scanner types fast and ends with Enter: such input goes to IDialogNotifyService.BarcodeScanned.
        private static void ListenScanner(Window window)
        {
            var buffer = new System.Text.StringBuilder();
            var last = DateTime.MinValue;
            window.PreviewTextInput += (s, e) =>
            {
                var now = DateTime.Now;
                if ((now - last).TotalMilliseconds > 80)
                    buffer.Clear();
                last = now;
                buffer.Append(e.Text.Trim('\r', '\n'));
            };
            window.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Enter || buffer.Length < 4 || (DateTime.Now - last).TotalMilliseconds > 80)
                    return;
                var barcode = buffer.ToString();
                buffer.Clear();
                PluginContext.Container?.ResolveOptional<IDialogNotifyService>()?.NotifyBarcodeScanned(barcode);
                e.Handled = true;
            };
        }

        // WPF windows need an STA thread: plug-in code calls dialogs from worker threads.
        private static void RunOnSta(Action action)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                action();
                return;
            }

            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();
            if (error != null)
                throw new InvalidOperationException(error.Message, error);
        }
    }
}
