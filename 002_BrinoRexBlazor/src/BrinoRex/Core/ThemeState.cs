/*
 * Holds the user's theme choices, reads them once from optional preferences at construction, and
 * derives colour tokens from them. Each setter normalizes its input, returns early when nothing
 * changes, writes the new value back to preferences and raises Changed; the background setter
 * raises BackgroundColorChanged first. The brand palette is rebuilt whenever the primary seed
 * changes, and other tokens are computed on each read from the palette, mode and background seed.
 * Without preferences, every value starts at its default and nothing is stored.
 */
using System.Globalization;

namespace BrinoRex.Core;

/// <summary>
/// The user's theme: mode, brand colour, background colour, design style and scales, with the
/// tokens derived from them.
/// </summary>
public interface IThemeState
{
    ThemeMode Mode { get; }
    /// <summary>Light or Dark: what the UI actually shows for <see cref="Mode"/>.</summary>
    ThemeMode ResolvedMode { get; }
    UIDesignStyle DesignStyle { get; }
    string PrimarySeedHex { get; }
    string PrimaryName { get; }
    string? BackgroundSeedHex { get; }
    double FontScale { get; }
    double DensityScale { get; }
    IReadOnlyList<string> RecentColors { get; }

    /// <summary>
    /// Palette shades keyed by step; ThemeState reads steps 300 through 700.
    /// </summary>
    IReadOnlyDictionary<int, string> PrimaryPalette { get; }
    string PrimaryActiveHex { get; }
    string PrimaryHoverHex { get; }
    string PrimaryContainerRgba { get; }
    string OnPrimaryHex { get; }
    string BrandForegroundHex { get; }
    string BrandStrokeHex { get; }
    /// <summary>
    /// ThemeState returns these four only in System mode with a background seed set, otherwise
    /// null.
    /// </summary>
    string? SystemLightPageBgHex { get; }
    string? SystemLightSurfaceBgHex { get; }
    string? SystemDarkPageBgHex { get; }
    string? SystemDarkSurfaceBgHex { get; }

    event Action? Changed;
    event Action<string?>? BackgroundColorChanged;

    void SetMode(ThemeMode mode);
    void SetDesignStyle(UIDesignStyle style);
    void SetPrimarySeedHex(string hex, bool addToRecent = false);
    void SetPrimaryName(string nameKey);
    void SetBackgroundSeedHex(string? hex);
    void SetFontScale(double scale);
    void SetDensityScale(double scale);
}

/// <summary>
/// Theme state kept in <see cref="IUserPreferences"/> under the <c>theme_*</c> keys, so a
/// cookie-backed store carries it across reloads.
/// </summary>
public sealed class ThemeState : IThemeState
{
    public const string ModeKey = "theme_mode";
    public const string PrimaryHexKey = "theme_primary_hex";
    public const string PrimaryNameKey = "theme_primary_name";
    public const string DesignStyleKey = "theme_design_style";
    public const string BackgroundHexKey = "theme_bg_hex";
    public const string RecentColorsKey = "theme_recent_colors";
    public const string FontScaleKey = "theme_font_scale";
    public const string DensityScaleKey = "theme_density_scale";

    public const string DefaultPrimaryHex = "#3B82F6";
    /// <summary>
    /// The comma-separated list the recent colours start from when nothing is stored.
    /// </summary>
    private const string DefaultRecentColors = "#3B82F6,#0078d4,#107c10,#d83b01,#5c2d91";
    /// <summary>
    /// The cap is applied only when a colour is added; a stored or default list is read as it is.
    /// </summary>
    private const int MaxRecentColors = 8;
    public const double MinScale = 0.5;
    public const double MaxScale = 2.0;

    private readonly IUserPreferences? _prefs;
    private IReadOnlyDictionary<int, string> _palette;

    public ThemeState(IUserPreferences? preferences = null)
    {
        _prefs = preferences;
        var mode = Read(ModeKey, (int)ThemeMode.Auto);
        // With nothing stored the fallback is Auto, but a stored value outside the enum becomes
        // System.
        Mode = Enum.IsDefined(typeof(ThemeMode), mode) ? (ThemeMode)mode : ThemeMode.System;
        var style = Read(DesignStyleKey, (int)UIDesignStyle.Cupertino);
        DesignStyle = Enum.IsDefined(typeof(UIDesignStyle), style) ? (UIDesignStyle)style : UIDesignStyle.Cupertino;
        var primary = Read(PrimaryHexKey, DefaultPrimaryHex);
        // An unparseable stored hex is replaced by the default, so the palette is built from a
        // seed that parsed or from the default.
        PrimarySeedHex = SxColor.TryParseHex(primary, out _) ? primary : DefaultPrimaryHex;
        PrimaryName = Read(PrimaryNameKey, "Color_Name_Blue");
        var bg = Read(BackgroundHexKey, "");
        // An empty or unparseable stored value means no background.
        BackgroundSeedHex = SxColor.TryParseHex(bg, out _) ? bg : null;
        RecentColors = Read(RecentColorsKey, DefaultRecentColors)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Stored scales go through the setters' clamp, so a stored 3.0 reads as 2.0 and NaN as
        // 1.0.
        FontScale = ClampScale(ReadDouble(FontScaleKey));
        DensityScale = ClampScale(ReadDouble(DensityScaleKey));
        _palette = SxColor.GeneratePalette(PrimarySeedHex);
    }

    public ThemeMode Mode { get; private set; }
    public UIDesignStyle DesignStyle { get; private set; }
    public string PrimarySeedHex { get; private set; }
    public string PrimaryName { get; private set; }
    public string? BackgroundSeedHex { get; private set; }
    public double FontScale { get; private set; }
    public double DensityScale { get; private set; }
    public IReadOnlyList<string> RecentColors { get; private set; }

    /// <summary>
    /// The server cannot see the OS setting, so System resolves to Light here (the browser script
    /// follows the OS afterwards); Custom resolves by the background colour's lightness.
    /// </summary>
    public ThemeMode ResolvedMode => Mode switch
    {
        ThemeMode.Dark => ThemeMode.Dark,
        ThemeMode.Custom when BackgroundSeedHex is not null => SxColor.IsLight(BackgroundSeedHex) ? ThemeMode.Light : ThemeMode.Dark,
        _ => ThemeMode.Light,
    };

    public IReadOnlyDictionary<int, string> PrimaryPalette => _palette;
    /// <summary>
    /// Active and hover are steps 500 and 600 of the generated palette.
    /// </summary>
    public string PrimaryActiveHex => _palette[500];
    public string PrimaryHoverHex => _palette[600];

    public string PrimaryContainerRgba
    {
        get
        {
            // The parse result is ignored; the colour is reused at alpha 0.12 as a translucent
            // container.
            SxColor.TryParseHex(PrimaryActiveHex, out var c);
            return $"rgba({c.R}, {c.G}, {c.B}, 0.12)";
        }
    }

    public string OnPrimaryHex => SxColor.ContrastText(PrimaryActiveHex);

    /// <summary>Brand text needs contrast with the page: darker on light pages, lighter on dark.</summary>
    public string BrandForegroundHex => ResolvedMode == ThemeMode.Dark ? _palette[300] : _palette[700];
    /// <summary>
    /// Stroke uses the same rule one step nearer the middle: 400 on dark, 600 on light.
    /// </summary>
    public string BrandStrokeHex => ResolvedMode == ThemeMode.Dark ? _palette[400] : _palette[600];

    // In System mode a background seed tints the page for both OS settings.
    public string? SystemLightPageBgHex => SystemTint("#FFFFFF", 0.92);
    public string? SystemLightSurfaceBgHex => SystemTint("#FFFFFF", 0.96);
    public string? SystemDarkPageBgHex => SystemTint("#000000", 0.88);
    public string? SystemDarkSurfaceBgHex => SystemTint("#000000", 0.80);

    /// <summary>
    /// Null outside System mode or without a background seed, so no tint applies.
    /// </summary>
    private string? SystemTint(string toward, double weight) =>
        Mode == ThemeMode.System && BackgroundSeedHex is not null
            ? SxColor.Mix(toward, BackgroundSeedHex, weight)
            : null;

    public event Action? Changed;
    public event Action<string?>? BackgroundColorChanged;

    public void SetMode(ThemeMode mode)
    {
        if (Mode == mode) return;
        Mode = mode;
        // The enum is stored as its integer, matching how the constructor reads it back.
        _prefs?.Set(ModeKey, (int)mode);
        Changed?.Invoke();
    }

    public void SetDesignStyle(UIDesignStyle style)
    {
        if (DesignStyle == style) return;
        DesignStyle = style;
        _prefs?.Set(DesignStyleKey, (int)style);
        Changed?.Invoke();
    }

    /// <summary>
    /// Ignores anything that is not a hex colour. With <paramref name="addToRecent"/> the colour
    /// moves to the front of the recent list (no duplicates, at most eight).
    /// </summary>
    public void SetPrimarySeedHex(string hex, bool addToRecent = false)
    {
        if (!SxColor.TryParseHex(hex, out var rgb)) return;
        // The normalized form is stored, and the comparison ignores case, so the same colour in
        // another case raises nothing unless it is added to recent.
        var normalized = SxColor.ToHex(rgb);
        var changed = !string.Equals(PrimarySeedHex, normalized, StringComparison.OrdinalIgnoreCase);
        PrimarySeedHex = normalized;
        _palette = SxColor.GeneratePalette(normalized);
        _prefs?.Set(PrimaryHexKey, normalized);

        if (addToRecent)
        {
            // Example: recent [A, B, C] plus B gives [B, A, C]; a ninth distinct colour drops the
            // last one.
            var recent = RecentColors.Where(c => !string.Equals(c, normalized, StringComparison.OrdinalIgnoreCase)).ToList();
            recent.Insert(0, normalized);
            if (recent.Count > MaxRecentColors) recent.RemoveRange(MaxRecentColors, recent.Count - MaxRecentColors);
            RecentColors = recent;
            _prefs?.Set(RecentColorsKey, string.Join(",", recent));
            // Adding to recent raises Changed even when the primary colour is unchanged.
            changed = true;
        }

        if (changed) Changed?.Invoke();
    }

    public void SetPrimaryName(string nameKey)
    {
        if (string.Equals(PrimaryName, nameKey, StringComparison.Ordinal)) return;
        PrimaryName = nameKey;
        _prefs?.Set(PrimaryNameKey, nameKey);
        Changed?.Invoke();
    }

    /// <summary>Null or a non-hex value clears the background colour.</summary>
    public void SetBackgroundSeedHex(string? hex)
    {
        string? normalized = SxColor.TryParseHex(hex, out var rgb) ? SxColor.ToHex(rgb) : null;
        // Normalized values are compared, so clearing an already empty background does nothing.
        if (string.Equals(BackgroundSeedHex, normalized, StringComparison.OrdinalIgnoreCase)) return;
        BackgroundSeedHex = normalized;
        // A cleared background is stored as an empty string, which the constructor reads back as
        // null.
        _prefs?.Set(BackgroundHexKey, normalized ?? "");
        BackgroundColorChanged?.Invoke(normalized);
        Changed?.Invoke();
    }

    public void SetFontScale(double scale)
    {
        scale = ClampScale(scale);
        // Equality is checked after clamping and rounding, so asking for 2.5 when the scale is
        // already 2.0 raises nothing.
        if (FontScale.Equals(scale)) return;
        FontScale = scale;
        _prefs?.Set(FontScaleKey, scale);
        Changed?.Invoke();
    }

    public void SetDensityScale(double scale)
    {
        scale = ClampScale(scale);
        if (DensityScale.Equals(scale)) return;
        DensityScale = scale;
        _prefs?.Set(DensityScaleKey, scale);
        Changed?.Invoke();
    }

    private static double ClampScale(double scale) =>
        double.IsFinite(scale) ? Math.Round(Math.Clamp(scale, MinScale, MaxScale), 3) : 1.0;

    /// <summary>
    /// Missing preferences or a null result yield the fallback.
    /// </summary>
    private int Read(string key, int fallback) => _prefs?.Get(key, fallback) ?? fallback;
    private string Read(string key, string fallback) => _prefs?.Get(key, fallback) ?? fallback;
    private double ReadDouble(string key) => _prefs?.Get(key, 1.0) ?? 1.0;
}
