using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;

namespace elvezo.Converters;

/// <summary>
/// Menu items that show a state as a tick: true gives a check-mark icon, anything else no icon.
/// </summary>
public class CheckedIconConverter : IValueConverter
{
	private static readonly Geometry CheckMark = Geometry.Parse("M1,8 L3,6 L6,9 L13,2 L15,4 L6,13 Z");

	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is true ? new PathIconSource { Data = CheckMark } : null;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
