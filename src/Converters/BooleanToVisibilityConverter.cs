/*
 * Turns a bool binding value into a Visibility for one-way bindings: true gives Visible, and false
 * gives Collapsed, which also frees the element's layout space.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace MopReader.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is a direct cast, so the bound source must be a bool.
            bool v = (bool)value;
            return v ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
