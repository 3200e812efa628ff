// Stand-in for FluentAvalonia 2.x theme resources (FluentAvalonia.Core.Resources, FluentAvalonia.UI.Controls.Resources):
// the FluentAvalonia resource keys the app's views name and their light and dark values.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using FluentAvalonia.UI.Controls.Resources;

namespace FluentAvalonia.Core.Resources
{
    public static class FAResourceKeys
    {
        /// <summary>A dictionary with every key of this theme for one variant.</summary>
        public static ResourceDictionary Create(bool dark)
        {
            // The accent colours here are fixed per variant, whereas the real theme can take the
            // user's or a custom accent colour. The real theme also defines many more keys than
            // these.
            var p = dark ? FAPalette.Dark : FAPalette.Light;
            var d = new ResourceDictionary();
            void Color(string key, uint argb, bool withBrush)
            {
                var c = Avalonia.Media.Color.FromUInt32(argb);
                d[key] = c;
                if (withBrush)
                    d[key + "Brush"] = new SolidColorBrush(c);
            }
            void Brush(string key, uint argb) => d[key] = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(argb));

            Color("SolidBackgroundFillColorBase", p.BackgroundBase, true);
            Color("SolidBackgroundFillColorPrimary", p.BackgroundBase, true);
            Color("SolidBackgroundFillColorSecondary", p.BackgroundSecondary, true);
            Color("SolidBackgroundFillColorTertiary", p.BackgroundTertiary, true);
            Color("SolidBackgroundFillColorQuarternary", p.BackgroundQuarternary, true);
            Color("ControlFillColorDefault", p.ControlFill, true);
            Color("ControlStrokeColorDefault", p.ControlStroke, true);
            Color("AccentFillColorDefault", p.AccentFill, true);
            Color("AccentFillColorTertiary", p.AccentFillTertiary, true);
            Color("TextOnAccentFillColorPrimary", p.TextOnAccent, true);
            Brush("ContentDialogBackground", p.DialogBackground);
            Brush("ContentDialogBorderBrush", p.DialogBorder);
            d["ContentDialogBorderWidth"] = new Thickness(1);
            Brush("ListViewItemBackgroundPointerOver", p.SubtleFill);
            Brush("MenuFlyoutSeparatorBackground", p.Divider);
            return d;
        }
    }
}

namespace FluentAvalonia.UI.Controls.Resources
{
    /// <summary>The theme's colours (0xAARRGGBB) for one variant.</summary>
    public sealed class FAPalette
    {
        public uint BackgroundBase { get; init; }
        public uint BackgroundSecondary { get; init; }
        public uint BackgroundTertiary { get; init; }
        public uint BackgroundQuarternary { get; init; }
        public uint ControlFill { get; init; }
        public uint ControlStroke { get; init; }
        public uint AccentFill { get; init; }
        public uint AccentFillTertiary { get; init; }
        public uint TextOnAccent { get; init; }
        public uint DialogBackground { get; init; }
        public uint DialogBorder { get; init; }
        public uint SubtleFill { get; init; }
        public uint Divider { get; init; }

        public static FAPalette Dark { get; } = new()
        {
            BackgroundBase = 0xFF202020,
            BackgroundSecondary = 0xFF1C1C1C,
            BackgroundTertiary = 0xFF282828,
            BackgroundQuarternary = 0xFF2C2C2C,
            ControlFill = 0x0FFFFFFF,
            ControlStroke = 0x12FFFFFF,
            AccentFill = 0xFF60CDFF,
            AccentFillTertiary = 0xCC60CDFF,
            TextOnAccent = 0xFF000000,
            DialogBackground = 0xFF2B2B2B,
            DialogBorder = 0x66757575,
            SubtleFill = 0x0FFFFFFF,
            Divider = 0x15FFFFFF
        };

        public static FAPalette Light { get; } = new()
        {
            BackgroundBase = 0xFFF3F3F3,
            BackgroundSecondary = 0xFFEEEEEE,
            BackgroundTertiary = 0xFFF9F9F9,
            BackgroundQuarternary = 0xFFFFFFFF,
            ControlFill = 0xB3FFFFFF,
            ControlStroke = 0x0F000000,
            AccentFill = 0xFF005FB8,
            AccentFillTertiary = 0xCC005FB8,
            TextOnAccent = 0xFFFFFFFF,
            DialogBackground = 0xFFFFFFFF,
            DialogBorder = 0x33000000,
            SubtleFill = 0x09000000,
            Divider = 0x0F000000
        };
    }
}
