using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace elvezo.Theme.Styling
{
    /// <summary>
    /// The app's colour theme: the accent colour the user picks and the hue / saturation / light of the
    /// background palette. Its resources (SystemAccentColor..., SolidBackgroundFillColor...) are looked up by the
    /// tree items and the views.
    /// </summary>
    public class elvezoTheme : Styles
    {
        private static elvezoTheme _instance;
        private Color? _customAccentColor;
        private int _hue = 210;
        private float _saturation;
        private float _light;

        public elvezoTheme()
        {
            _instance ??= this;
            ApplyColors();
        }

        /// <summary>The theme in use (the one the app's styles hold, or one made on first use).</summary>
        public static elvezoTheme Instance => _instance ??= new elvezoTheme();

        /// <summary>The accent colour; null keeps the default blue.</summary>
        public Color? CustomAccentColor
        {
            get => _customAccentColor;
            set { _customAccentColor = value; ApplyColors(); }
        }

        /// <summary>Hue of the background palette, 0..359.</summary>
        public int Hue
        {
            get => _hue;
            set { _hue = value; ApplyColors(); }
        }

        /// <summary>Saturation change of the background palette, -1..1.</summary>
        public float Saturation
        {
            get => _saturation;
            set { _saturation = value; ApplyColors(); }
        }

        /// <summary>Lightness change of the background palette, -1..1.</summary>
        public float Light
        {
            get => _light;
            set { _light = value; ApplyColors(); }
        }

        /// <summary>Sets the accent colour and the palette at once.</summary>
        public void UpdateTheme(Color accentColor, int hue, float saturation, float light)
        {
            _customAccentColor = accentColor;
            _hue = hue;
            _saturation = saturation;
            _light = light;
            ApplyColors();
        }

        /// <summary>Looks a resource up in this theme, then in the application's resources.</summary>
        public bool TryGetValue(string key, out object value)
        {
            var variant = Application.Current?.ActualThemeVariant;
            if (TryGetResource(key, variant, out value))
                return true;
            if (Application.Current != null && Application.Current.TryGetResource(key, variant, out value))
                return true;
            value = null;
            return false;
        }

        private void ApplyColors()
        {
            var accent = _customAccentColor ?? Color.FromRgb(0x00, 0x78, 0xD4);
            var hsl = accent.ToHsl();
            Resources["SystemAccentColor"] = accent;
            for (int i = 1; i <= 3; i++)
            {
                Resources["SystemAccentColorLight" + i] = new HslColor(1, hsl.H, hsl.S, Math.Min(1, hsl.L + 0.1 * i)).ToRgb();
                Resources["SystemAccentColorDark" + i] = new HslColor(1, hsl.H, hsl.S, Math.Max(0, hsl.L - 0.1 * i)).ToRgb();
            }

            // Background palette: a dark grey tinted by the hue, moved by saturation and light.
            double s = Math.Clamp(0.1 + 0.1 * _saturation, 0, 1);
            double l = Math.Clamp(0.16 + 0.1 * _light, 0, 1);
            Resources["SolidBackgroundFillColorBase"] = new HslColor(1, _hue, s, l).ToRgb();
            Resources["SolidBackgroundFillColorSecondary"] = new HslColor(1, _hue, s, Math.Clamp(l - 0.03, 0, 1)).ToRgb();
            Resources["SolidBackgroundFillColorTertiary"] = new HslColor(1, _hue, s, Math.Clamp(l + 0.04, 0, 1)).ToRgb();
            Resources["SolidBackgroundFillColorQuarternary"] = new HslColor(1, _hue, s, Math.Clamp(l + 0.08, 0, 1)).ToRgb();
        }
    }
}
