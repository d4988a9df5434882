using System.Globalization;

namespace ZalraDex.Theming;

/// <summary>Themed colours: a light-theme hex colour in, the colour for the current theme out, in the same format.</summary>
public static class Col
{
    /// <summary>A fill or border colour: in dark mode its lightness is mirrored.</summary>
    public static string Of(string hex) => ThemeService.IsDark ? Shift(hex, l => 1 - l) : hex;

    /// <summary>A text or icon colour: in dark mode mirrored and kept readable on dark fills.</summary>
    public static string Tt(string hex) => ThemeService.IsDark ? Shift(hex, l => Math.Max(1 - l, 0.6)) : hex;

    private static string Shift(string hex, Func<double, double> lightness)
    {
        var s = hex.TrimStart('#');
        if (s.Length is not (6 or 8) || !uint.TryParse(s, NumberStyles.HexNumber, null, out var v)) return hex;
        var alpha = s.Length == 8 ? s[..2] : "";
        double r = (v >> 16 & 0xFF) / 255.0, g = (v >> 8 & 0xFF) / 255.0, b = (v & 0xFF) / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double l = (max + min) / 2, d = max - min, h = 0, sat = 0;
        if (d > 0)
        {
            sat = l > 0.5 ? d / (2 - max - min) : d / (max + min);
            h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
            h /= 6;
        }
        l = lightness(l);
        double q = l < 0.5 ? l * (1 + sat) : l + sat - l * sat, p = 2 * l - q;
        return $"#{alpha}{Channel(p, q, h + 1.0 / 3):X2}{Channel(p, q, h):X2}{Channel(p, q, h - 1.0 / 3):X2}";
    }

    private static int Channel(double p, double q, double t)
    {
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        var c = t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
        return (int)Math.Round(c * 255);
    }
}
