using System.Text;

namespace BrinoRex.Core;

/// <summary>
/// Theme values that a part of the page (a <c>SxThemeScope</c>) uses instead of the app theme.
/// Null values keep the app theme.
/// </summary>
public sealed class ThemeScopeOverrides
{
    public string? PrimarySeedHex { get; init; }
    public string? BackgroundSeedHex { get; init; }
}

/// <summary>
/// Turns scope overrides into the inline CSS variables that re-theme the scope's subtree.
/// </summary>
public static class ThemeScopeStyleBuilder
{
    /// <summary>
    /// Brand tokens from a valid primary colour, neutral tokens from a valid background colour;
    /// invalid or missing colours add nothing, so the result may be empty.
    /// </summary>
    public static string Build(ThemeScopeOverrides? overrides)
    {
        if (overrides is null) return string.Empty;
        var css = new StringBuilder();

        if (SxColor.TryParseHex(overrides.PrimarySeedHex, out var primaryRgb))
        {
            var palette = SxColor.GeneratePalette(SxColor.ToHex(primaryRgb));
            Append(css, "--sx-primary-seed", palette[500]);
            foreach (var (step, hex) in palette)
                Append(css, $"--sx-primary-{step}", hex);
            Append(css, "--sx-color-brand-background-1", palette[500]);
            Append(css, "--sx-color-brand-background-hover", palette[600]);
            Append(css, "--sx-color-on-brand", SxColor.ContrastText(palette[500]));
            Append(css, "--color-brand-primary", palette[500]);
        }

        if (SxColor.TryParseHex(overrides.BackgroundSeedHex, out var backgroundRgb))
        {
            var neutral = SxColor.GenerateNeutralPalette(SxColor.ToHex(backgroundRgb));
            Append(css, "--sx-color-neutral-background-1", neutral.Bg1);
            Append(css, "--sx-color-neutral-background-2", neutral.Bg2);
            Append(css, "--sx-color-neutral-background-3", neutral.Bg3);
            Append(css, "--sx-color-neutral-foreground-1", neutral.Fg1);
            Append(css, "--sx-color-neutral-foreground-2", neutral.Fg2);
            Append(css, "--sx-color-neutral-stroke-1", neutral.Stroke1);
            Append(css, "--color-bg-page", neutral.Bg1);
            Append(css, "--color-bg-surface", neutral.Bg2);
            Append(css, "--color-text-primary", neutral.Fg1);
            Append(css, "--color-text-secondary", neutral.Fg2);
            Append(css, "--color-border", neutral.Stroke1);
            Append(css, "background-color", neutral.Bg1);
            Append(css, "color", neutral.Fg1);
        }

        return css.ToString().TrimEnd();
    }

    private static void Append(StringBuilder css, string name, string value) =>
        css.Append(name).Append(": ").Append(value).Append("; ");
}
