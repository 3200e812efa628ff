/*
 * Turns an access level name into a dark background brush: one tint for each of four known levels,
 * and dark gray for anything else, including null and non-string values.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Media;
using Color = Avalonia.Media.Color;

namespace elvezo.Converters;

public class PermissionColorConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var accessValue = value as string;
		// Names match exactly and case-sensitively, so "admin" gets the default gray.
		if (accessValue != null)
			return accessValue switch
			{
				"Admin" => new SolidColorBrush(Color.Parse("#4A3030"), 1),
				"Curator" => new SolidColorBrush(Color.Parse("#4A3820"), 1),
				"Editor" => new SolidColorBrush(Color.Parse("#304A30"), 1),
				"Reader" => new SolidColorBrush(Color.Parse("#30304A"), 1),
				_ => new SolidColorBrush(Color.Parse("#404040"), 1),
			};
		else
			return new SolidColorBrush(Color.Parse("#404040"), 1);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
