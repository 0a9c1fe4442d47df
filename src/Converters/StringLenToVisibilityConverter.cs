/*
 * Binding converter that shows an element only when the bound string has at least one character.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace MopReader.Converters
{
    public class StringLenToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value makes the cast throw; null passes the cast and collapses.
            string text = (string)value;
            // Whitespace counts as content: " " gives Visible, while null and "" give Collapsed.
            if (text != null && text.Length > 0)
                return Visibility.Visible;

            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
