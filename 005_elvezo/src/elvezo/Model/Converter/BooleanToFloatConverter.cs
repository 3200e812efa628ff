/*
 * Binding converter that maps true to 1 and false to the parameter parsed as a float, or to 0.4
 * when no parameter is given.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace elvezo.Converters;

public class BooleanToFloatConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if ((bool)value)
            return 1f;

        // The invariant culture makes "0.5" parse the same in any locale; a non-string or
        // non-numeric parameter throws.
        return parameter != null ? float.Parse((string)parameter, CultureInfo.InvariantCulture) : 0.4f;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
