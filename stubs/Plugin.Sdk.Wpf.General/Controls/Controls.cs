// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Controls): status panel, touch input and loading overlay used by the views.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Plugin.Sdk.Enums;

namespace Plugin.Sdk.Wpf.Controls
{
    public class StatusPanel : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(StatusPanel), new PropertyMetadata(null, (d, e) => ((StatusPanel)d)._text.Text = (string)e.NewValue));

        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            nameof(State), typeof(StatusPanelState), typeof(StatusPanel), new PropertyMetadata(StatusPanelState.Unknow, (d, e) => ((StatusPanel)d).ApplyState()));

        private readonly TextBlock _text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4) };
        private readonly Border _border = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };

        public StatusPanel()
        {
            _border.Child = _text;
            Content = _border;
            ApplyState();
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public StatusPanelState State
        {
            get => (StatusPanelState)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        private void ApplyState()
        {
            var color = State == StatusPanelState.Success ? Colors.ForestGreen
                : State == StatusPanelState.Warning ? Colors.DarkOrange
                : State == StatusPanelState.Error ? Colors.Firebrick
                : Colors.Gray;
            _border.BorderBrush = new SolidColorBrush(color);
            _text.Foreground = State == StatusPanelState.Unknow ? SystemColors.ControlTextBrush : new SolidColorBrush(color);
        }
    }

    public class TouchInputWithDescription : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(TouchInputWithDescription),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(TouchInputWithDescription), new PropertyMetadata("Промокод"));

        public TouchInputWithDescription()
        {
            var description = new TextBlock { Opacity = 0.7 };
            description.SetBinding(TextBlock.TextProperty, new Binding(nameof(Description)) { Source = this });
            var input = new TextBox { MinWidth = 160, FontSize = 18, Padding = new Thickness(4) };
            input.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
                { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            Content = new StackPanel { Children = { description, input } };
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }
    }

    public class WaitBorder : Border
    {
        private readonly TextBlock _text = new TextBlock
            { Text = "Загрузка…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        public WaitBorder()
        {
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0x80, 0x80, 0x80));
            Child = _text;
        }
    }
}
