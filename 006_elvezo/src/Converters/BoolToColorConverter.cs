/*
 * Picks one of two colors from a bool binding. The pair is read from the converter parameter as
 * "trueColor|falseColor", and gray is used when the chosen color can't be parsed.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;

namespace elvezo.Converters;

public class BoolToColorConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// Anything that is not a bool true, including null, counts as false.
		bool boolValue = (value is bool b && b) ? true : false;
		string colors = parameter as string ?? "#4CAF50|#757575";
		// A parameter with no '|' gives a single part, so the false color falls back to the gray
		// default.
		string[] parts = colors.Split('|');

		string trueColor = parts.Length > 0 ? parts[0] : "#4CAF50";  // Green default
		string falseColor = parts.Length > 1 ? parts[1] : "#757575";  // Gray default

		string selectedColor = boolValue ? trueColor : falseColor;

		// An unparseable color string lands in the catch and yields gray instead of an error.
		try
		{
			return Color.Parse(selectedColor);
		}
		catch
		{
			return Colors.Gray; // Fallback color
		}
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
