/*
 * Binding converter that casts the value to bool, which throws on null or a non-bool, and always
 * returns a new SvgImage built from the same asset URI. Converting back is not supported.
 */
using System;
using System.Globalization;
using Avalonia.Svg.Skia;
using Avalonia.Data.Converters;

namespace elvezo.Model.Converter;

public class AddEditModeImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool isEditMode = (bool)value;

        SvgSource svgSource = new SvgSource(new Uri("avares://elvezo/Assets/BHPlus.svg"));
        var image = new SvgImage { Source = svgSource };
        return image;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
