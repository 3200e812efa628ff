/*
 * Shows one of two SVG icons for a three-state flag: null and true each get their own icon, while
 * false gets no image.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Svg.Model;
using Avalonia.Svg.Skia;

namespace elvezo.Converters;

public class TaglistThreeStateToImageSourceConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// A non-bool value also ends up with no value, so it is shown with the null state's icon.
		bool? state = value as bool?;

        string imageSource = "";

		if (!state.HasValue)
			imageSource = "avares://elvezo/Assets/NodeTree/BHHidden.svg";
		else if (state.Value)
            imageSource = "avares://elvezo/Assets/NodeTree/BHXfersColored.svg";

		// False leaves the path empty, so no asset is opened and null is returned.
		if (!string.IsNullOrEmpty(imageSource))
		{
			using var stream = AssetLoader.Open(new Uri(imageSource));
			var svgSource = SvgSource.LoadFromStream(stream);
			var svgImage = new SvgImage { Source = svgSource };

			return svgImage;
		}
		return null;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
