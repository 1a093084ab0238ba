// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Services): the light theme put into a view's resources.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Services
{
    public class ResourceService
    {
        public const string BackgroundBrushKey = "PluginBackgroundBrush";
        public const string ForegroundBrushKey = "PluginForegroundBrush";

        public void SetTheme(ResourceDictionary resources)
        {
            var foreground = Brushes.Black;
            var background = Brushes.White;
            resources[BackgroundBrushKey] = background;
            resources[ForegroundBrushKey] = foreground;
            resources[typeof(TextBlock)] = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, foreground) } };
            resources[typeof(TextBox)] = new Style(typeof(TextBox)) { Setters = { new Setter(Control.ForegroundProperty, foreground), new Setter(Control.BackgroundProperty, background) } };
        }
    }
}
