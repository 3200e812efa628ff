/*
 * Turns a bound plugin path into its file name without folder or extension, so
 * "plugins/Reverb.dll" becomes "Reverb". Non-string values pass through unchanged, and converting
 * back throws.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using System.IO;

namespace elvezo.ViewModels.Tools
{
    public class PluginPathToNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string strPath)
                return Path.GetFileNameWithoutExtension(strPath);

            // fallback
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
