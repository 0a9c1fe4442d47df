/*
 * Binding converter that maps an int count to Visibility, showing the element only when the count
 * is zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace MopReader.Converters
{
    public class CountToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast needs a boxed int; a long or null value throws.
            int intValue = (int)value;
            // Only exactly zero is Visible; 1, 5 or a negative count all collapse.
            return intValue == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
