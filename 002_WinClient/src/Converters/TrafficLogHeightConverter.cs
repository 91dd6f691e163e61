/*
 * Maps a bool to a grid row height: true gives 56, false gives 10, and null or a non-bool value
 * falls back to 20.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WinClient.Converters
{
    [ValueConversion(typeof(bool), typeof(GridLength))]
    public class TrafficLogHeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return new GridLength(20);
            }

            try
            {
                // The cast throws for a non-bool value such as a string, which ends in the
                // fallback height of 20.
                return (bool)value ? new GridLength(56) : new GridLength(10);
            }
            catch
            {
            }

            return new GridLength(20);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue means no value is written back to the source.
            return DependencyProperty.UnsetValue;
        }
    }
}
