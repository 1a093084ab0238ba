/*
 * Multi-binding converter that shows an element for every item of a list except the last one,
 * taking the item count and the item's index as its two inputs.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Plugin.App.Wpf.Converters
{
    /// <summary>
    /// Конвертер видимости для кнопки удаления показов
    /// </summary>
    public class IsNotLastItemToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2)
                return System.Windows.Visibility.Visible;

            if (values[0] is int count
                && values[1] is int index)
            {
                // With count 3, indices 0 and 1 give Visible and index 2 gives Collapsed; fewer
                // than two values or non-int inputs fall back to Visible.
                return index < count - 1
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            return System.Windows.Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
