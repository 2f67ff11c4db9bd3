using System.Globalization;

namespace BrinoRex.Core;

/// <summary>
/// The named colour palettes the theme editor, colour picker drawer and global menu offer, and
/// the lookup that names a hex colour after its nearest palette entry.
/// </summary>
public static class SxPalettes
{
    /// <summary>A palette entry: the locale key of its name and its #RRGGBB value.</summary>
    public sealed record ThemeColor(string NameKey, string Hex);

    /// <summary>The result of <see cref="FindColorName"/>: the entry found and whether it only lies near the hex.</summary>
    public sealed record ColorMatch(string NameKey, string Hex, bool IsApproximate, double Distance);

    public static IReadOnlyList<ThemeColor> Basic { get; } =
    [
        new("Color_Name_Red", "#E53935"),
        new("Color_Name_Orange", "#FB8C00"),
        new("Color_Name_Yellow", "#FDD835"),
        new("Color_Name_Green", "#43A047"),
        new("Color_Name_Teal", "#00897B"),
        new("Color_Name_Cyan", "#00ACC1"),
        new("Color_Name_Blue", "#1E88E5"),
        new("Color_Name_Indigo", "#3949AB"),
        new("Color_Name_Purple", "#8E24AA"),
        new("Color_Name_Pink", "#D81B60"),
        new("Color_Name_Brown", "#6D4C41"),
        new("Color_Name_Gray", "#757575"),
    ];

    public static IReadOnlyList<ThemeColor> Material { get; } =
    [
        new("Color_Name_MaterialRed", "#F44336"),
        new("Color_Name_MaterialPink", "#E91E63"),
        new("Color_Name_MaterialPurple", "#9C27B0"),
        new("Color_Name_MaterialDeepPurple", "#673AB7"),
        new("Color_Name_MaterialIndigo", "#3F51B5"),
        new("Color_Name_MaterialBlue", "#2196F3"),
        new("Color_Name_MaterialLightBlue", "#03A9F4"),
        new("Color_Name_MaterialCyan", "#00BCD4"),
        new("Color_Name_MaterialTeal", "#009688"),
        new("Color_Name_MaterialGreen", "#4CAF50"),
        new("Color_Name_MaterialLightGreen", "#8BC34A"),
        new("Color_Name_MaterialLime", "#CDDC39"),
        new("Color_Name_MaterialAmber", "#FFC107"),
        new("Color_Name_MaterialDeepOrange", "#FF5722"),
        new("Color_Name_MaterialBlueGray", "#607D8B"),
    ];

    public static IReadOnlyList<ThemeColor> Brand { get; } =
    [
        new("Color_Name_BrandAzure", "#0078D4"),
        new("Color_Name_BrandForest", "#107C10"),
        new("Color_Name_BrandCrimson", "#C50F1F"),
        new("Color_Name_BrandGrape", "#5C2E91"),
        new("Color_Name_BrandMarigold", "#EAA300"),
        new("Color_Name_BrandSteel", "#005B70"),
    ];

    public static IReadOnlyList<ThemeColor> X11 { get; } =
    [
        new("Color_Name_X11Coral", "#FF7F50"),
        new("Color_Name_X11Crimson", "#DC143C"),
        new("Color_Name_X11DarkOrange", "#FF8C00"),
        new("Color_Name_X11Gold", "#FFD700"),
        new("Color_Name_X11OliveDrab", "#6B8E23"),
        new("Color_Name_X11SeaGreen", "#2E8B57"),
        new("Color_Name_X11SteelBlue", "#4682B4"),
        new("Color_Name_X11RoyalBlue", "#4169E1"),
        new("Color_Name_X11SlateBlue", "#6A5ACD"),
        new("Color_Name_X11Orchid", "#DA70D6"),
        new("Color_Name_X11Tomato", "#FF6347"),
        new("Color_Name_X11Sienna", "#A0522D"),
    ];

    /// <summary>
    /// Names <paramref name="hex"/> after the nearest entry (RGB distance) of
    /// <paramref name="palette"/>, or of all four palettes when none is given. An exact match is
    /// not approximate; a nearest entry further than <paramref name="maxDistance"/> gives null, as
    /// does a value that is not #RGB or #RRGGBB.
    /// </summary>
    public static ColorMatch? FindColorName(string? hex, IEnumerable<ThemeColor>? palette = null, double maxDistance = 35d)
    {
        if (!TryParseRgb(hex, out var target))
        {
            return null;
        }

        ColorMatch? best = null;
        foreach (var color in palette ?? Basic.Concat(Material).Concat(Brand).Concat(X11))
        {
            if (!TryParseRgb(color.Hex, out var rgb))
            {
                continue;
            }

            var dr = rgb.R - target.R;
            var dg = rgb.G - target.G;
            var db = rgb.B - target.B;
            var distance = Math.Sqrt(dr * dr + dg * dg + db * db);
            if (best is null || distance < best.Distance)
            {
                best = new ColorMatch(color.NameKey, color.Hex, distance > 0, distance);
            }
        }

        return best is not null && best.Distance <= maxDistance ? best : null;
    }

    private static bool TryParseRgb(string? hex, out (int R, int G, int B) rgb)
    {
        rgb = default;
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }

        var value = hex.Trim().TrimStart('#');
        if (value.Length == 3)
        {
            value = string.Concat(value.Select(c => new string(c, 2)));
        }

        if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
        {
            return false;
        }

        rgb = ((packed >> 16) & 0xFF, (packed >> 8) & 0xFF, packed & 0xFF);
        return true;
    }
}
