using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace elvezo.ViewModels.Tools
{
    /// <summary>
    /// Converts a boolean value to opacity where true = full opacity (1.0) and false = muted opacity (0.6)
    /// </summary>
    public class BooleanToOpacityConverter : IValueConverter
    {
        /// <summary>
        /// A string parameter that parses as a number replaces the 0.6 used for false; true is
        /// always 1.0, and parsing uses the invariant culture.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                // Check if parameter specifies custom opacity values
                if (parameter != null)
                {
                    // Try to parse parameter as custom opacity value (e.g., "0.8")
                    if (parameter is string paramStr && double.TryParse(paramStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double customOpacity))
                    {
                        return boolValue ? 1.0 : customOpacity;
                    }
                }
                
                // Default: full opacity (1.0) when true, muted opacity (0.6) when false
                return boolValue ? 1.0 : 0.6;
            }
            
            // Non-boolean or null values render fully opaque rather than muted.
            return 1.0; // Default fallback
        }

        /// <summary>
        /// One-way only; returning UnsetValue leaves the source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return AvaloniaProperty.UnsetValue;
        }
    }
}
