/*
 * Binding converter that maps true to italic and false to normal font style; a null or non-bool
 * value throws on the cast, and converting back is unsupported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace elvezo.Converters;

public class BooleanToFontStyleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return (bool)value! ? FontStyle.Italic : FontStyle.Normal;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
