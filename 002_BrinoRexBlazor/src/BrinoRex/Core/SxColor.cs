using System.Globalization;

namespace BrinoRex.Core;

/// <summary>
/// Neutral tokens generated from one background colour.
/// </summary>
public sealed record SxNeutralPalette(
    string Bg1,
    string Bg2,
    string Bg3,
    string BgDisabled,
    string Fg1,
    string Fg2,
    string Fg3,
    string Stroke1,
    string Stroke2,
    bool IsLight);

/// <summary>
/// Colour helpers for the theme: hex parsing, mixing, contrast and palettes.
/// </summary>
public static class SxColor
{
    /// <summary>
    /// Parses "#RGB", "#RRGGBB" or "#RRGGBBAA" (alpha dropped). Returns false for anything else.
    /// </summary>
    public static bool TryParseHex(string? hex, out (int R, int G, int B) rgb)
    {
        rgb = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var h = hex.Trim().TrimStart('#');
        if (h.Length == 3)
            h = $"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        if (h.Length is not (6 or 8) || !h.All(char.IsAsciiHexDigit)) return false;
        rgb = (int.Parse(h[..2], NumberStyles.HexNumber),
               int.Parse(h[2..4], NumberStyles.HexNumber),
               int.Parse(h[4..6], NumberStyles.HexNumber));
        return true;
    }

    public static string ToHex((int R, int G, int B) rgb) => $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";

    /// <summary>
    /// Mixes <paramref name="over"/> into <paramref name="baseHex"/>; weight is the share of
    /// <paramref name="over"/> (0 keeps the base, 1 gives <paramref name="over"/>).
    /// </summary>
    public static string Mix(string over, string baseHex, double weight)
    {
        if (!TryParseHex(over, out var a) || !TryParseHex(baseHex, out var b)) return baseHex;
        weight = Math.Clamp(weight, 0, 1);
        return ToHex(((int)Math.Round(a.R * weight + b.R * (1 - weight)),
                      (int)Math.Round(a.G * weight + b.G * (1 - weight)),
                      (int)Math.Round(a.B * weight + b.B * (1 - weight))));
    }

    /// <summary>WCAG relative luminance, 0 (black) to 1 (white).</summary>
    public static double Luminance(string hex)
    {
        if (!TryParseHex(hex, out var c)) return 1;
        static double Channel(int v)
        {
            var s = v / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    public static bool IsLight(string hex) => Luminance(hex) > 0.179;

    /// <summary>Black text on light colours, white text on dark ones.</summary>
    public static string ContrastText(string hex) => IsLight(hex) ? "#000000" : "#FFFFFF";

    /// <summary>
    /// Tints 50–400 mix white into the seed, shades 600–900 mix black; 500 is the seed.
    /// </summary>
    public static IReadOnlyDictionary<int, string> GeneratePalette(string seedHex)
    {
        var seed = TryParseHex(seedHex, out var rgb) ? ToHex(rgb) : "#3B82F6";
        return new Dictionary<int, string>
        {
            [50] = Mix("#FFFFFF", seed, 0.90),
            [100] = Mix("#FFFFFF", seed, 0.70),
            [200] = Mix("#FFFFFF", seed, 0.50),
            [300] = Mix("#FFFFFF", seed, 0.30),
            [400] = Mix("#FFFFFF", seed, 0.10),
            [500] = seed,
            [600] = Mix("#000000", seed, 0.10),
            [700] = Mix("#000000", seed, 0.30),
            [800] = Mix("#000000", seed, 0.50),
            [900] = Mix("#000000", seed, 0.70),
        };
    }

    /// <summary>
    /// Generates every neutral token from a background seed: surfaces stay close to the seed,
    /// text and strokes move towards the contrasting end.
    /// </summary>
    public static SxNeutralPalette GenerateNeutralPalette(string backgroundHex)
    {
        var bg = TryParseHex(backgroundHex, out var rgb) ? ToHex(rgb) : "#FFFFFF";
        var light = IsLight(bg);
        var toward = light ? "#000000" : "#FFFFFF";
        return new SxNeutralPalette(
            Bg1: bg,
            Bg2: Mix(toward, bg, 0.04),
            Bg3: Mix(toward, bg, 0.08),
            BgDisabled: Mix(toward, bg, 0.12),
            Fg1: Mix(toward, bg, 0.90),
            Fg2: Mix(toward, bg, 0.65),
            Fg3: Mix(toward, bg, 0.45),
            Stroke1: Mix(toward, bg, 0.18),
            Stroke2: Mix(toward, bg, 0.12),
            IsLight: light);
    }
}
