/*
 * Avalonia one-way converter that gives true when the binding parameter lists the keyword of the
 * bound edition. The parameter is a '|'-separated list. Only Ultra, Standard, Lite and Free have
 * keywords (ultra, stand, lite, free), so any other edition, or an empty list, gives false.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using elvezo.Model.Enum;

namespace elvezo.Model.Converter
{
    public class VersionToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecked casts: a null or non-VersionControl value throws here, and a null
            // parameter throws at Split.
            VersionControl levelvalue = (VersionControl)value;
            // "ultra|stand" yields {"ultra", "stand"}; Contains compares exactly and
            // case-sensitively, so "Ultra" or " ultra" never match.
            string[] levelVar = ((string)parameter).Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            if (levelVar.Length > 0)
            {
                if (levelvalue == VersionControl.Ultra && levelVar.Contains("ultra"))
                    return true;
                if (levelvalue == VersionControl.Standard && levelVar.Contains("stand"))
                    return true;
                if (levelvalue == VersionControl.Lite && levelVar.Contains("lite"))
                    return true;
                if (levelvalue == VersionControl.Free && levelVar.Contains("free"))
                    return true;
            }

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always yields null.
            return null;
        }
    }
}
