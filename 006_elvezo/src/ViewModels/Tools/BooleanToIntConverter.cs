/*
 * Converts between bool and int for bindings: true gives 1, and false or any non-bool value gives
 * 0; converting back, any nonzero int gives true and anything else gives false.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace elvezo.ViewModels.Tools
{
    public class BooleanToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return b ? 1 : 0;
            }
            return 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int i)
            {
                return i != 0;
            }
            return false;
        }
    }
}
