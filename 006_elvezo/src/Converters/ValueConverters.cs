using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using elvezo.Helper;

namespace elvezo.Converters
{
    /// <summary>DateTime ticks (a long) as a DateTime; back to ticks.</summary>
    public class TicksToDateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !long.TryParse(value.ToString(), out long ticks) || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                return null;
            var date = new DateTime(ticks);
            // A format given as parameter (e.g. "yyyy-MM-dd HH:mm") makes it a text.
            return parameter is string format && format.Length > 0 ? date.ToString(format, culture) : date;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime date ? date.Ticks : BindingOperations.DoNothing;
        }
    }

    /// <summary>A transfer path shown by the name of its last folder ("" for none).</summary>
    public class TransferPathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string path = value as string;
            if (string.IsNullOrEmpty(path))
                return "";
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return string.IsNullOrEmpty(name) ? path : name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A marker's brush: a region (true) or a single marker (false).</summary>
    public class IsRegionToColorConverters : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isRegion && isRegion ? Brushes.Orange : Brushes.Yellow;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A Color (or a colour text such as "#FF8800") as a brush; null stays null.</summary>
    public class ColorToBrushConverters : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color color)
                return new SolidColorBrush(color);
            if (value is string text && Color.TryParse(text, out Color parsed))
                return new SolidColorBrush(parsed);
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is ISolidColorBrush brush ? brush.Color : BindingOperations.DoNothing;
        }
    }

    /// <summary>
    /// True when the place a dragged button is dropped at (an enum or number) is the one the
    /// parameter names.
    /// </summary>
    public class DragDropButtonPlaceToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return EnumToBooleanConverter.Matches(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A menu item's gesture text ("Ctrl+Shift+F", "F5", "Ctrl+,") as a KeyGesture.</summary>
    public class GestureConverter : IValueConverter
    {
        private static readonly (string Text, string Key)[] Punctuation =
        {
            (",", "OemComma"), (".", "OemPeriod"), ("-", "OemMinus"), ("=", "OemPlus"), (";", "OemSemicolon"),
            ("/", "OemQuestion"), ("'", "OemQuotes"), ("[", "OemOpenBrackets"), ("]", "OemCloseBrackets"),
            ("\\", "OemPipe"), ("`", "OemTilde")
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            if (string.IsNullOrWhiteSpace(text))
                return null;
            int last = text.LastIndexOf('+', text.Length - 2 >= 0 ? text.Length - 2 : 0);
            string key = last >= 0 ? text.Substring(last + 1) : text;
            var punctuation = Punctuation.FirstOrDefault(p => p.Text == key);
            if (punctuation.Key != null)
                text = (last >= 0 ? text.Substring(0, last + 1) : "") + punctuation.Key;
            try
            {
                return KeyGesture.Parse(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString();
        }
    }

    /// <summary>A long text (a path) cut in the middle to the length the parameter gives (40 without).</summary>
    public class TruncateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string ?? value?.ToString() ?? "";
            int length = parameter != null && int.TryParse(parameter.ToString(), out int n) ? n : 40;
            return Utils.TruncateMiddle(text, length);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A rename rule's name ("Source", "Strip", "Case", "Replace", "FreeText", "Number") as its
    /// editor view (elvezo.Views.Rules.Rule_{name}View); the name as text when there is none.
    /// </summary>
    public class NameToContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string name = value?.ToString();
            if (string.IsNullOrEmpty(name))
                return null;
            Type view = typeof(NameToContentConverter).Assembly.GetType("elvezo.Views.Rules.Rule_" + name + "View");
            return view != null && typeof(Control).IsAssignableFrom(view) ? Activator.CreateInstance(view) : name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>True when an RSS item's text is a link (http or https).</summary>
    public class RSSHyperStringToBooleanConverter : IValueConverter
    {
        internal static bool IsLink(object value)
        {
            return value is string text && (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                            || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return IsLink(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>True when an RSS item's text is not a link.</summary>
    public class InversseRSSHyperStringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !RSSHyperStringToBooleanConverter.IsLink(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True when the enum value is the member the parameter names (radio buttons); checking one
    /// sets the value to that member.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        internal static bool Matches(object value, object parameter)
        {
            return value != null && parameter != null
                   && (string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase)
                       || (value is Enum e && System.Convert.ToInt64(e).ToString() == parameter.ToString()));
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Matches(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isChecked && isChecked && parameter != null)
            {
                Type enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
                if (enumType.IsEnum && Enum.TryParse(enumType, parameter.ToString(), true, out object member))
                    return member;
            }
            return BindingOperations.DoNothing;
        }
    }

    /// <summary>The prompt box's watermark for the generation type: 0 sound effects, 1 speech.</summary>
    public class GenerationTypeToWatermarkConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int type = value == null ? 0 : int.TryParse(value is Enum e ? System.Convert.ToInt32(e).ToString() : value.ToString(), out int n) ? n : 0;
            return type == 1 ? "Type the text the voice should speak..." : "Describe the sound effect to generate...";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A voice's label ("british", "middle aged") capitalised for the list ("British", "Middle Aged").</summary>
    public class VoiceLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            return string.IsNullOrEmpty(text) ? "" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.Replace('_', ' ').ToLowerInvariant());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>A bool as one of two numbers (an opacity: TrueValue="1" FalseValue="0.4").</summary>
    public class BoolToDoubleConverter : IValueConverter
    {
        public double TrueValue { get; set; } = 1.0;

        public double FalseValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double d && d == TrueValue;
        }
    }
}
