/*
 * Converts a MessageBoxImage into a WPF BitmapSource of the matching Windows system icon, for
 * one-way bindings. Enum aliases such as Hand or Exclamation share values with the mapped keys, so
 * they resolve too. Any other input, or any failure, yields null, and failures are logged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using NLog;
using WinClient.Common;

namespace WinClient.Converters
{
    [ValueConversion(typeof(MessageBoxImage), typeof(BitmapSource))]
    public class SystemIconToBitmapConverter : IValueConverter
    {
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        private readonly IDictionary<MessageBoxImage, Icon> _systemIcons = new Dictionary<MessageBoxImage, Icon>
        {
            { MessageBoxImage.Error, SystemIcons.Error },
            { MessageBoxImage.Warning, SystemIcons.Warning },
            { MessageBoxImage.Information, SystemIcons.Information },
            { MessageBoxImage.Question, SystemIcons.Question }
        };

        public object Convert(object value, Type type, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is MessageBoxImage messageBoxImage)
                {
                    // For example, MessageBoxImage.None is not a key, so no image is produced.
                    if (!_systemIcons.ContainsKey(messageBoxImage))
                    {
                        return null;
                    }

                    // Int32Rect.Empty takes the whole icon, and the empty size options keep its
                    // native size.
                    return Imaging.CreateBitmapSourceFromHIcon(
                        _systemIcons[messageBoxImage].Handle,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
            }

            return null!;
        }

        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
        {
            // Converting back is unsupported, so only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }
}
