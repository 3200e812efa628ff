/*
 * Turns an access level name into a light text brush, with one tint per known level. Unknown
 * names, null and non-string values get white.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Media;
using Color = Avalonia.Media.Color;

namespace elvezo.Converters;

public class PermissionForegroundConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var accessValue = value as string;
		// The "as string" cast sends a non-string value down the same white path as null; matching
		// is case-sensitive.
		if (accessValue != null)
			return accessValue switch
			{
				"Admin" => new SolidColorBrush(Color.Parse("#FFB0B0"), 1),
				"Curator" => new SolidColorBrush(Color.Parse("#FFD0A0"), 1),
				"Editor" => new SolidColorBrush(Color.Parse("#B0FFB0"), 1),
				"Reader" => new SolidColorBrush(Color.Parse("#B0B0FF"), 1),
				_ => new SolidColorBrush(Colors.White, 1),
			};
		else
			return new SolidColorBrush(Colors.White, 1);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
