/*
 * Maps true to Collapsed and anything else to Visible, and back again. Only a boxed true
 * collapses, so null or a value that is not a bool shows the element.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WinClient.Converters
{
    /// <summary>
    /// Collapses the element when the value is true; shows it otherwise.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed and Hidden both map back to true, and only Visible gives false.
            return value is not Visibility.Visible;
        }
    }
}
