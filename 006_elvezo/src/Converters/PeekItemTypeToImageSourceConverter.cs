/*
 * Maps each peek item kind to a packaged SVG icon and loads it as an image for a one-way binding.
 * Kinds without a case in the switch get no image, so nothing is shown for them.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Svg.Model;
using Avalonia.Svg.Skia;
using elvezo.Model.Enum;

namespace elvezo.Converters;

public class PeekItemTypeToImageSourceConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		string imageSource = "";
		// The cast throws if the bound value is null or not a boxed PeekItemType.
		PeekItemType type = (PeekItemType)value;

		// Some icons come from the NodeTree asset folder and others from the Assets root. Each
		// path must match a packaged asset, or AssetLoader.Open throws.
		switch (type)
		{
			case PeekItemType.Categories:
				imageSource = "avares://elvezo/Assets/NodeTree/BHCategories.svg";
				break;
			case PeekItemType.SearchResults:
				imageSource = "avares://elvezo/Assets/BHSearchGlassLeft.svg";
				break;
			case PeekItemType.SearchGroups:
				imageSource = "avares://elvezo/Assets/NodeTree/BHGroups.svg";
				break;
			case PeekItemType.Imports:
				imageSource = "avares://elvezo/Assets/NodeTree/BHImports.svg";
				break;
			case PeekItemType.CloudPacks:
				imageSource = "avares://elvezo/Assets/NodeTree/BHCloudPacks.svg";
				break;
			case PeekItemType.WorkspaceLocks:
				imageSource = "avares://elvezo/Assets/BHLocked.svg";
				break;
			case PeekItemType.Thesaurus:
				imageSource = "avares://elvezo/Assets/BHThesaurus.svg";
				break;
			case PeekItemType.RemoteCommands:
				imageSource = "avares://elvezo/Assets/BHFolder.svg";
				break;
			default:
				imageSource = "";
				break;
		}

		// An empty path means no icon, returned as null before any asset is opened.
		if (string.IsNullOrEmpty(imageSource))
			return null;

		// A new SvgImage is built on every conversion, and the stream is closed when the method
		// returns.
		using var stream = AssetLoader.Open(new Uri(imageSource));
		var svgSource = SvgSource.LoadFromStream(stream);
		var svgImage = new SvgImage { Source = svgSource };

		return svgImage;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
