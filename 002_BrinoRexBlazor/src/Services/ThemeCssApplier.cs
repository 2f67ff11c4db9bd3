/*
 * Keeps CSS custom properties on the page in step with the theme state. The constructor subscribes
 * to the state's Changed event, and each change starts ApplyAsync without awaiting it. ApplyAsync
 * builds a fresh map from scale, brand, palette and surface values and picks neutral colours by
 * mode. It then passes the map, the resolved mode name and the design style name to one script
 * call. DisposeAsync sets a flag that makes later applies return at once, and detaches the
 * handler.
 */
using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Writes theme tokens to the document root through the <c>sx_theme.setVars</c>
/// script function and re-applies them whenever the theme state changes.
/// </summary>
public sealed class ThemeCssApplier : IAsyncDisposable
{
    private readonly IThemeState _theme;
    private readonly IJSRuntime _js;
    /// <summary>
    /// Set by DisposeAsync; once true, ApplyAsync returns without touching the script runtime.
    /// </summary>
    private bool _isDisposed;

    public ThemeCssApplier(IThemeState theme, IJSRuntime js)
    {
        _theme = theme;
        _js = js;
        // The constructor applies nothing itself; values reach the page on the first explicit
        // ApplyAsync or the first Changed event, and the handler stays attached until
        // DisposeAsync.
        _theme.Changed += OnThemeChanged;
    }

    public async ValueTask ApplyAsync()
    {
        if (_isDisposed) return;

        try
        {
            // Invariant culture keeps a dot as the decimal separator, so 1.25 is sent as "1.25"
            // even where the culture uses a comma; "0.###" keeps up to three decimals, so 1.0
            // becomes "1" and 0.87654 becomes "0.877".
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Several names receive the same value; for example, the active primary colour is
            // written under five names, so each naming scheme reads one colour.
            var vars = new Dictionary<string, string>
            {
                ["--sx-font-scale"] = _theme.FontScale.ToString("0.###", inv),
                ["--sx-density-scale"] = _theme.DensityScale.ToString("0.###", inv),
                ["--ds-font-scale"] = _theme.FontScale.ToString("0.###", inv),
                ["--sx-primary-seed"] = _theme.PrimarySeedHex,
                ["--sx-primary-500"] = _theme.PrimaryActiveHex,
                ["--sx-primary-hover"] = _theme.PrimaryHoverHex,
                ["--sx-primary-container"] = _theme.PrimaryContainerRgba,
                ["--sx-color-on-brand"] = _theme.OnPrimaryHex,
                ["--sx-color-brand-background-1"] = _theme.PrimaryActiveHex,
                ["--sx-color-brand-background-hover"] = _theme.PrimaryHoverHex,
                ["--sx-color-brand-foreground-1"] = _theme.BrandForegroundHex,
                ["--sx-color-brand-stroke-1"] = _theme.BrandStrokeHex,
                ["--color-brand-primary"] = _theme.PrimaryActiveHex,
                ["--color-brand-primary-hover"] = _theme.PrimaryHoverHex,
                ["--color-brand-primary-container"] = _theme.PrimaryContainerRgba,
                ["--color-text-on-primary"] = _theme.OnPrimaryHex,
                ["--sx-colorBrandBackground1"] = _theme.PrimaryActiveHex,
                ["--sx-colorBrandForeground1"] = _theme.BrandForegroundHex,
                ["--sx-colorBrandBackgroundHover"] = _theme.PrimaryHoverHex,
                ["--sx-colorOnBrand"] = _theme.OnPrimaryHex,
                ["--sx-colorBrandStroke1"] = _theme.BrandStrokeHex,
                ["--ds-button-primary-bg"] = _theme.PrimaryActiveHex
            };

            // Each palette step is written under two prefixes; a step key of 500 overwrites the
            // --sx-primary-500 value set above from the active colour.
            foreach (var kvp in _theme.PrimaryPalette)
            {
                vars[$"--sx-primary-{kvp.Key}"] = kvp.Value;
                vars[$"--color-brand-{kvp.Key}"] = kvp.Value;
            }

            // This starts as the state's resolved mode, the custom branch may replace it, and the
            // final value is sent to the script as the mode name.
            var resolvedTheme = _theme.ResolvedMode;

            // Custom mode without a background seed falls through to the dark or light branch,
            // chosen by the resolved mode.
            if (_theme.Mode == ThemeMode.Custom && _theme.BackgroundSeedHex is not null)
            {
                // Custom mode: generate ALL neutral tokens from the
                // background seed so the user's chosen colour is
                // present across every surface.
                var pal = SxColor.GenerateNeutralPalette(_theme.BackgroundSeedHex);
                vars["--sx-colorNeutralBackground1"] = pal.Bg1;
                vars["--sx-colorNeutralBackground2"] = pal.Bg2;
                vars["--sx-colorNeutralBackground3"] = pal.Bg3;
                vars["--sx-colorNeutralBackgroundDisabled"] = pal.BgDisabled;
                vars["--sx-colorNeutralForeground1"] = pal.Fg1;
                vars["--sx-colorNeutralForeground2"] = pal.Fg2;
                vars["--sx-colorNeutralForeground3"] = pal.Fg3;
                vars["--sx-colorNeutralStroke1"] = pal.Stroke1;
                vars["--sx-colorNeutralStroke2"] = pal.Stroke2;

                vars["--sx-color-neutral-background-1"] = pal.Bg1;
                vars["--sx-color-neutral-background-2"] = pal.Bg2;
                vars["--sx-color-neutral-background-3"] = pal.Bg3;
                vars["--sx-color-neutral-background-disabled"] = pal.BgDisabled;
                vars["--sx-color-neutral-foreground-1"] = pal.Fg1;
                vars["--sx-color-neutral-foreground-2"] = pal.Fg2;
                vars["--sx-color-neutral-foreground-3"] = pal.Fg3;
                vars["--sx-color-neutral-stroke-1"] = pal.Stroke1;
                vars["--sx-color-neutral-stroke-2"] = pal.Stroke2;

                vars["--color-bg-page"] = pal.Bg1;
                vars["--color-bg-surface"] = pal.Bg2;
                vars["--color-text-primary"] = pal.Fg1;
                vars["--color-text-secondary"] = pal.Fg2;
                vars["--color-border"] = pal.Stroke1;
                vars["--ds-surface-bg"] = pal.Bg2;
                vars["--ds-surface-elevated"] = pal.Bg3;
                vars["--ds-text-primary"] = pal.Fg1;
                vars["--ds-text-secondary"] = pal.Fg2;
                vars["--ds-border-default"] = pal.Stroke1;
                // In custom mode the reported mode follows the generated palette's lightness, so a
                // light seed is sent as "light" whatever the state resolved.
                resolvedTheme = pal.IsLight ? ThemeMode.Light : ThemeMode.Dark;
            }
            else if (resolvedTheme == ThemeMode.Dark)
            {
                // Page and surface colours use the state's dark overrides when set and fixed
                // defaults otherwise; text and border colours are always fixed.
                vars["--color-bg-page"] = _theme.SystemDarkPageBgHex ?? "#030712";
                vars["--color-bg-surface"] = _theme.SystemDarkSurfaceBgHex ?? "#111827";
                vars["--color-text-primary"] = "#F9FAFB";
                vars["--color-text-secondary"] = "#9CA3AF";
                vars["--color-border"] = "#1F2937";
                // This copies whichever surface colour was just chosen, so an override also
                // reaches this token.
                vars["--ds-surface-bg"] = vars["--color-bg-surface"];
                vars["--ds-surface-elevated"] = "#1F2937";
                vars["--ds-text-primary"] = "#F9FAFB";
                vars["--ds-text-secondary"] = "#9CA3AF";
                vars["--ds-border-default"] = "#1F2937";
                ClearNeutralOverrides(vars);
            }
            else
            {
                // Mirrors the dark branch with light defaults, and covers every case that is
                // neither custom-with-seed nor resolved to Dark.
                vars["--color-bg-page"] = _theme.SystemLightPageBgHex ?? "#F9FAFB";
                vars["--color-bg-surface"] = _theme.SystemLightSurfaceBgHex ?? "#FFFFFF";
                vars["--color-text-primary"] = "#111827";
                vars["--color-text-secondary"] = "#64748B";
                vars["--color-border"] = "#E2E8F0";
                vars["--ds-surface-bg"] = vars["--color-bg-surface"];
                vars["--ds-surface-elevated"] = "#F8FAFC";
                vars["--ds-text-primary"] = "#111827";
                vars["--ds-text-secondary"] = "#64748B";
                vars["--ds-border-default"] = "#E2E8F0";
                ClearNeutralOverrides(vars);
            }

            // Enum names are lower-cased, so ThemeMode.Dark is sent as "dark".
            var themeStr = resolvedTheme.ToString().ToLower();
            var styleStr = _theme.DesignStyle.ToString().ToLowerInvariant();
            // The whole map and both names go in a single script call, so every token of one apply
            // is sent together.
            await _js.InvokeVoidAsync("sx_theme.setVars", vars, themeStr, styleStr);
        }
        catch (Exception ex)
        {
            // Any failure, including a failed script call, is written to the console and
            // swallowed, so a change event never raises an exception.
            Console.WriteLine("[ThemeCssApplier] Apply error: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes an empty string for each of the eighteen neutral tokens that the custom branch sets,
    /// nine under each naming scheme.
    /// </summary>
    private static void ClearNeutralOverrides(Dictionary<string, string> vars)
    {
        // Clear any previously-set neutral overrides so the
        // Light/Dark/System preset canonical CSS wins.
        vars["--sx-colorNeutralBackground1"] = "";
        vars["--sx-colorNeutralBackground2"] = "";
        vars["--sx-colorNeutralBackground3"] = "";
        vars["--sx-colorNeutralBackgroundDisabled"] = "";
        vars["--sx-colorNeutralForeground1"] = "";
        vars["--sx-colorNeutralForeground2"] = "";
        vars["--sx-colorNeutralForeground3"] = "";
        vars["--sx-colorNeutralStroke1"] = "";
        vars["--sx-colorNeutralStroke2"] = "";

        vars["--sx-color-neutral-background-1"] = "";
        vars["--sx-color-neutral-background-2"] = "";
        vars["--sx-color-neutral-background-3"] = "";
        vars["--sx-color-neutral-background-disabled"] = "";
        vars["--sx-color-neutral-foreground-1"] = "";
        vars["--sx-color-neutral-foreground-2"] = "";
        vars["--sx-color-neutral-foreground-3"] = "";
        vars["--sx-color-neutral-stroke-1"] = "";
        vars["--sx-color-neutral-stroke-2"] = "";
    }

    /// <summary>
    /// The task is discarded so the event returns at once; ApplyAsync catches its own exceptions,
    /// so none goes unobserved.
    /// </summary>
    private void OnThemeChanged() => _ = ApplyAsync();

    public ValueTask DisposeAsync()
    {
        // The flag is set before detaching, and with nothing else to release, an already completed
        // ValueTask is returned.
        _isDisposed = true;
        _theme.Changed -= OnThemeChanged;
        return default;
    }
}
