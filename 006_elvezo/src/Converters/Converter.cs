/*
 * Bound values become either SVG images loaded from the packaged assets or small number and
 * boolean results for UI bindings. Three converters choose an asset path from their input, open it
 * through AssetLoader and wrap it in a new SvgImage on each call. The others subtract a XAML
 * parameter, compare an integer with a parameter, or test an enum value against a '|' separated
 * list. The classes share no state, and each Convert works only on its own arguments.
 * ValueToBooleanConverter alone passes a real value back to the source; the other ConvertBack
 * methods return null or throw.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using elvezo.Database;
using elvezo.Model.Enum;
using elvezo.Theme;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Converters
{
    /// <summary>
    /// Expects three bound values in this order: cloud pack type, cloud pack id and a flag. The
    /// checks run by priority, so id -2 beats the flag and the flag beats the type. For example, id
    /// 5 with flag true and type Primary gives the strata image.
    /// </summary>
    public class LocalFileToImageSourceConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            var imagePath = "";
            // Fewer than three values makes the indexing throw. The `as` casts give null for an
            // element of another type, so an unset type falls through to the local file image.
            var cloudPackType = values.ToArray()[0] as CloudPackType?;
            var cloudPackId = values.ToArray()[1] as long?;
            var isStrataShow = values.ToArray()[2] as bool?;
            if (cloudPackId == -2L)
            {
                imagePath = "avares://elvezo/Assets/BHSplit.svg";
            }
            else if (isStrataShow == true)
            {
                imagePath = "avares://elvezo/Assets/CPM/BHStrata.svg";
            }
            else if (cloudPackType == null || cloudPackType == CloudPackType.Localfile)
            {
                imagePath = "avares://elvezo/Assets/BHLocalFile.svg";
            }
            else
            {
                if (cloudPackType == CloudPackType.Primary)
                {
                    imagePath = "avares://elvezo/Assets/CPM/PSE.svg";
                }
                else if (cloudPackType == CloudPackType.Secundary)
                {
                    imagePath = "avares://elvezo/Assets/CPM/SES.svg";
                }
                else
                {
                    // Any type other than Localfile, Primary or Secundary gets the outline image.
                    imagePath = "avares://elvezo/Assets/BHCloudPacksOutline.svg";
                }
            }

            // The stream is disposed when the method returns, after SvgSource has read it. Each
            // call builds a fresh source and image.
            using var storm = AssetLoader.Open(new Uri($"{imagePath}"));
            var newSource = SvgSource.LoadFromStream(storm);
            var image = new SvgImage { Source = newSource };
            return image;
        }

        /// <summary>
        /// Returns null, so this converter supplies nothing in the source direction.
        /// </summary>
        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
    /// <summary>
    /// Picks a tab icon from a document title. "Options" and "Notify" must match exactly, but any
    /// title that contains "Taglist" matches. A null or non-string value gets the results icon.
    /// </summary>
    public class DocumentTitleToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var documentTitle = value as string;

            var imagePath = $"avares://elvezo/Assets/Documents/BHTabResults.svg";
            if (documentTitle == "Options")
            {
                imagePath = $"avares://elvezo/Assets/Documents/BHTabOptions.svg";
            }
            else if (documentTitle != null && documentTitle.Contains("Taglist"))
            {
                imagePath = $"avares://elvezo/Assets/Documents/BHTabTaglist.svg";
            }
            else if (documentTitle == "Notify")
            {
                imagePath = $"avares://elvezo/Assets/Documents/BHTabNotify.svg";
            }

            using var storm = AssetLoader.Open(new Uri($"{imagePath}"));
            var newSource = SvgSource.LoadFromStream(storm);
            var image = new SvgImage { Source = newSource };
            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Because it derives from MarkupExtension, it can be written inline in XAML, and ProvideValue
    /// hands back this same instance as the converter.
    /// </summary>
    public class SubtractConverter : MarkupExtension, IValueConverter
    {
        public object? Convert(object? baseValue, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A null value converts to 0, and a value that can't be converted throws.
            double value = System.Convert.ToDouble(baseValue);
            double arg = 0;

            if (parameter != null)
            {
                // The parameter has to be a string, and it is parsed with the invariant culture.
                // With parameter "10" and a bound value of 50, the result is 40. With no parameter
                // the value is returned unchanged.
                arg = double.Parse((string)parameter, System.Globalization.CultureInfo.InvariantCulture);
            }

            return value - arg;
        }

        public object? ConvertBack(object? baseValue, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            {
                return this;
            }
        }
    }
    /// <summary>
    /// The match ignores case through ToLower, so "CUE" and "cue" give the same marker. Any type
    /// that isn't recognized gets the blue double marker.
    /// </summary>
    public class TypeToMarkerImageConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            var typeMarker = value as string;
            // A null, non-string or empty value returns null, so no image is shown.
            if (typeMarker == null || typeMarker.Length == 0) { return null; }

            var imagePath = "";
            if (typeMarker.ToLower().Equals("cue"))
            {
                imagePath = $"avares://elvezo/Assets/Markers/BHMarkerOrange.svg";
            }
            else if (typeMarker.ToLower().Equals("sync"))
            {
                imagePath = $"avares://elvezo/Assets/Markers/BHMarkerYellow.svg";
            }
            else if (typeMarker.ToLower().Equals("region"))
            {
                imagePath = $"avares://elvezo/Assets/Markers/BHMarkerPurpleDouble.svg";
            }
            else
            {
                imagePath = $"avares://elvezo/Assets/Markers/BHMarkerBlueDouble.svg";
            }

            using var storm = AssetLoader.Open(new Uri($"{imagePath}"));
            var newSource = SvgSource.LoadFromStream(storm);
            var image = new SvgImage { Source = newSource };
            return image;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Returns true when the bound int equals the parameter, for example value 2 with parameter
    /// "2". ConvertBack writes the parameter's number only when it receives true.
    /// </summary>
    public class ValueToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed int, or the cast throws.
            int intValue = (int)value;
            int param = int.Parse(parameter.ToString());
            return intValue == param;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // DoNothing leaves the source unchanged when a control turns false, so only the
            // control that turns true sets the value.
            if (value is false) return BindingOperations.DoNothing;
            var param = int.Parse(parameter.ToString());
            return param;
        }
    }
    /// <summary>
    /// The parameter lists the allowed tokens "ultra", "stand", "lite" and "free", joined by '|'
    /// and matched exactly with case. For example, "lite|free" gives true for Lite and false for
    /// Standard.
    /// </summary>
    public class VersionToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            VersionControl intValue = (VersionControl)value;
            string param = (string)parameter;
            // With RemoveEmptyEntries, an empty parameter or "||" gives an empty array, so the
            // result is false.
            var arr = param.Split('|', StringSplitOptions.RemoveEmptyEntries);
            if (arr.Length > 0)
            {
                if (intValue == VersionControl.Ultra && arr.Contains("ultra"))
                {
                    return true;
                }
                else if (intValue == VersionControl.Standard && arr.Contains("stand"))
                {
                    return true;
                }
                else if (intValue == VersionControl.Lite && arr.Contains("lite"))
                {
                    return true;
                }
                else if (intValue == VersionControl.Free && arr.Contains("free"))
                {
                    return true;
                }
            }

            // Also reached when the value is none of the four handled versions.
            return false;
        }
        /// <summary>
        /// Returns null, so this conversion works in one direction only.
        /// </summary>
        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

}
