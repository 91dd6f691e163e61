using System;
using System.Globalization;
using System.Windows.Data;

namespace WinClient.Converters
{
    /// <summary>
    /// Negates a bool, e.g. to disable a control while a flag is on.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is not true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is not true;
        }
    }
}
