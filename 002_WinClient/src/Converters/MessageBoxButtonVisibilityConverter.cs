using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WinClient.Converters
{
    /// <summary>
    /// Shows the button named by the parameter (OK, Yes, No, Cancel) when the MessageBoxButton
    /// value contains it.
    /// </summary>
    [ValueConversion(typeof(MessageBoxButton), typeof(Visibility))]
    public class MessageBoxButtonVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is MessageBoxButton buttons && buttons.ToString().Contains(parameter as string ?? "?")
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
