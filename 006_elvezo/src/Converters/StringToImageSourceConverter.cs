/*
 * Loads an image for a bound path string. It tries, in turn, two fixed bitmap assets, a packaged
 * SVG, a packaged bitmap, a file on disk and finally a default picture under the app's local
 * folder. Null or empty input gives no image.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Svg.Model;
using Avalonia.Svg.Skia;
using elvezo.Helper;
using System.IO;

namespace elvezo.Converters;

public class StringToImageSourceConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var relitivePath = value as string;
		if (relitivePath == null || relitivePath.Length == 0)
			return null;

		// Any path containing "SES.png" or "PSE.png", wherever it points, is replaced by the
		// packaged bitmap of that name.
		if (relitivePath.Contains("SES.png"))
		{
			string source = "avares://elvezo/Assets/CPM/SES.png";
			using var stream1 = AssetLoader.Open(new Uri(source));
			var Image1 = new Bitmap(stream1);
			return Image1;
		}
		else if (relitivePath.Contains("PSE.png"))
		{
			string source = "avares://elvezo/Assets/CPM/PSE.png";
			using var stream1 = AssetLoader.Open(new Uri(source));
			var Image1 = new Bitmap(stream1);
			return Image1;
		}
		else if (System.IO.Path.GetExtension(relitivePath).Contains("svg"))
		{
            string source = "avares://elvezo" + relitivePath;
            using var stream = AssetLoader.Open(new Uri(source));
            var svgSource = SvgSource.LoadFromStream(stream);
            var svgImage = new SvgImage { Source = svgSource };
            return svgImage;
        }

        try
		{
			string source = "avares://elvezo" + relitivePath;

            var uri = new Uri(source);
            // Checking for the asset first lets a path that isn't packaged be read as a file path
            // instead.
            if (AssetLoader.Exists(uri))
            {
                using var stream = AssetLoader.Open(uri);
                return new Bitmap(stream);
            }
            else
            {
                return new Bitmap(relitivePath);
            }
            
            
        }
        catch
		{
			// Reached when the URI can't be built or a load fails; the path is then retried as a
			// file.
			try
			{
				return new Bitmap(relitivePath);
			}
			catch
			{
				// This is the last resort: a failure here, such as a missing default file,
				// propagates to the caller.
				return new Bitmap(System.IO.Path.Combine(Utils.GetAppLocalPath(), "Assets", "CPM", "default.png"));
			}
		}
		
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
