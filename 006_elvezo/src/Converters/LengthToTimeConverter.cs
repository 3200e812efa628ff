/*
 * Formats a length in seconds as a clock-style time string, choosing the shortest form that fits.
 * It shows "unknown" when the value can't be read as a double. The reverse direction only hands
 * back the value's text.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace elvezo.Converters;

public class LengthToTimeConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		try
		{
			// Unboxing needs a boxed double exactly; an int, null or string throws and ends in
			// "unknown".
			double seconds = (double)value;

			TimeSpan timeSpan = TimeSpan.FromSeconds(seconds);
			// Zero seconds skips this branch because its milliseconds are zero, and the next
			// branch gives "00:00"; 0.5 s gives "00.50" here.
			if (timeSpan.Hours == 0 && timeSpan.Minutes == 0 && timeSpan.Seconds == 0 && timeSpan.Milliseconds > 0)
				return string.Format("00.{0:D2}", timeSpan.Milliseconds / 10);
			if (timeSpan.Hours == 0 && timeSpan.Minutes == 0 && timeSpan.Milliseconds / 10 == 0)
				return string.Format("00:{0:D2}", timeSpan.Seconds);
			if (timeSpan.Hours == 0 && timeSpan.Minutes == 0)
				return string.Format("00:{0:D2}.{1:D2}", timeSpan.Seconds, timeSpan.Milliseconds / 10);
			if (timeSpan.Hours == 0)
				return string.Format("{0:D2}:{1:D2}.{2:D2}",
									 timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
			else
				return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}",
									 timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
		}
		catch
		{ }
		return "unknown";
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value.ToString();
	}
}
