/*
 * Loads one packaged SVG asset and returns it as an image for the bound bool; the binding can only
 * run one way.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;

namespace elvezo.Converters;

public class AddEditModeImageConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// The direct cast throws if the bound value is null or not a boxed bool.
		bool isEditMode = (bool)value;

		string source = "avares://elvezo/Assets/BHPlus.svg";

		// The stream is disposed when the method returns, after the SVG has been read from it.
		using var stream = AssetLoader.Open(new Uri(source));
		var svgSource = SvgSource.LoadFromStream(stream);
		var svgImage = new SvgImage { Source = svgSource };

		return svgImage;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
