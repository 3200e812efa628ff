// Stand-in for FluentAvalonia 2.x Color2 (FluentAvalonia.UI.Media): a colour with HSL helpers that converts to and
// from Avalonia's Color.
using System;
using Avalonia.Media;

namespace FluentAvalonia.UI.Media
{
    public readonly struct Color2
    {
        public Color2(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        /// <summary>From 0xAARRGGBB.</summary>
        public static Color2 FromUInt(uint argb) =>
            new((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));

        /// <summary>From hue in degrees, saturation and lightness in percent, and alpha 0-255.</summary>
        public static Color2 FromHSL(float hue, float saturation, float lightness, int alpha = 255) =>
            FromHslUnit(hue, saturation / 100f, lightness / 100f, (byte)Math.Clamp(alpha, 0, 255));

        /// <summary>Saturation raised (or lowered, for a negative amount) by the given fraction of itself,
        /// e.g. 0.2 gives 20% more saturation.</summary>
        public Color2 SaturatePercent(float amount)
        {
            var (h, s, l) = ToHsl();
            return FromHslUnit(h, Math.Clamp(s + s * amount, 0f, 1f), l, A);
        }

        /// <summary>Lightness raised (or lowered, for a negative amount) by the given fraction of itself.</summary>
        public Color2 LightenPercent(float amount)
        {
            var (h, s, l) = ToHsl();
            return FromHslUnit(h, s, Math.Clamp(l + l * amount, 0f, 1f), A);
        }

        /// <summary>The same colour with the given alpha (0-255).</summary>
        public Color2 WithAlpha(int alpha) => new(R, G, B, (byte)Math.Clamp(alpha, 0, 255));

        public static implicit operator Color(Color2 c) => Color.FromArgb(c.A, c.R, c.G, c.B);
        public static implicit operator Color2(Color c) => new(c.R, c.G, c.B, c.A);

        private (float H, float S, float L) ToHsl()
        {
            float r = R / 255f, g = G / 255f, b = B / 255f;
            float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            float l = (max + min) / 2f;
            if (max == min)
                return (0f, 0f, l);
            float d = max - min;
            float s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            float h = max == r ? (g - b) / d + (g < b ? 6f : 0f)
                    : max == g ? (b - r) / d + 2f
                    : (r - g) / d + 4f;
            return (h * 60f, s, l);
        }

        private static Color2 FromHslUnit(float hue, float s, float l, byte a)
        {
            hue = ((hue % 360f) + 360f) % 360f / 360f;
            s = Math.Clamp(s, 0f, 1f);
            l = Math.Clamp(l, 0f, 1f);
            if (s == 0f)
            {
                var v = (byte)Math.Round(l * 255f);
                return new Color2(v, v, v, a);
            }
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            return new Color2(Channel(p, q, hue + 1f / 3f), Channel(p, q, hue), Channel(p, q, hue - 1f / 3f), a);
        }

        private static byte Channel(float p, float q, float t)
        {
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            float v = t < 1f / 6f ? p + (q - p) * 6f * t
                    : t < 0.5f ? q
                    : t < 2f / 3f ? p + (q - p) * (2f / 3f - t) * 6f
                    : p;
            return (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        }
    }
}
