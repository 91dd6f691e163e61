using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace WinClient.Converters
{
    /// <summary>
    /// True when all bound values are equal, e.g. a tutorial dot's number and the current step.
    /// </summary>
    public class EqualValuesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Length > 0 && values.All(value => Equals(value, values[0]));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
