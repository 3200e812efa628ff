/*
 * Formats a duration given in seconds for display, taking the seconds and a mode flag from a
 * multi-binding. When the flag is false it shows a clock-style time; when true it shows the raw
 * seconds to two decimals. Wrong-typed input or any failure yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using System.Linq;

namespace elvezo.Converters;

public class EndValueForTaglistConverter : IMultiValueConverter
{
	public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
	{
		try
		{
			// Only a double followed by a bool is formatted; anything else falls through to the
			// empty string. Fewer than two values throws, and the catch turns that into the empty
			// string too.
			if (values.ToArray()[0] is double && values.ToArray()[1] is bool)
			{
				double seconds = (double)values.ToArray()[0];
				bool IsMono = (bool)values.ToArray()[1];
				if (!IsMono)
				{
					TimeSpan timeSpan = TimeSpan.FromSeconds(seconds);
					// The branches go from the shortest form to the longest, and milliseconds are
					// cut to hundredths: 0.25 s gives "00.25", 5 s gives "00:05", 5.25 s gives
					// "00:05.25", 65.5 s gives "01:05.50" and 3725 s gives "01:02:05.00".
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
				else
					return string.Format("{0:0.00}", seconds);
			}
		}
		catch
		{ }
		// Reached for wrong-typed values and for any exception caught above.
		return "";
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return null;
	}
}
