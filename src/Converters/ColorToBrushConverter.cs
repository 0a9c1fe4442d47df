/*
 * Binding converter that wraps a Color value in a new SolidColorBrush, for one-way bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace MopReader.Converters
{
    public class ColorToBrushConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws if the bound value is null or not a Color.
            var colorValue = (Color)value;
            SolidColorBrush solidColorBrush = new SolidColorBrush(colorValue);
            return solidColorBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting a brush back to a Color is not supported and throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
