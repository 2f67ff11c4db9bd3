/*
 * Writes the current theme from IThemeState into the page as a style block of :root custom
 * properties. It also writes a script that sets data-theme on the document element. Colors, the
 * palette shades and the font and density scales are read from the state on each render. The
 * script resolves "system" mode through the prefers-color-scheme media query.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

public class SxHtmlThemeInjector : ComponentBase
{
    [Inject] private IThemeState ThemeState { get; set; } = default!;

    private string PrimarySeedHex => ThemeState.PrimarySeedHex;
    private IReadOnlyDictionary<int, string> Palette => ThemeState.PrimaryPalette;
    private string BrandBgHex => ThemeState.PrimaryActiveHex;
    private string BrandFgHex => ThemeState.BrandForegroundHex;
    private string OnBrandHex => ThemeState.OnPrimaryHex;
    private string BrandStrokeHex => ThemeState.BrandStrokeHex;

    /// <summary>
    /// Invariant culture keeps the decimal separator a period, for example 1.25 rather than 1,25,
    /// as CSS values need.
    /// </summary>
    private string FontScale => ThemeState.FontScale.ToString(CultureInfo.InvariantCulture);
    private string DensityScale => ThemeState.DensityScale.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Any mode other than Light or Dark, including values added later, becomes "system".
    /// </summary>
    private string ResolvedMode => ThemeState.Mode switch
    {
        BrinoRex.Core.ThemeMode.Light => "light",
        BrinoRex.Core.ThemeMode.Dark => "dark",
        _ => "system"
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Palette must hold keys 50 through 900 in steps of 100, because each shade is read by
        // index.
        var variables = new (string Name, string Value)[]
        {
            ("--sx-primary-seed", PrimarySeedHex),
            ("--sx-primary-50", Palette[50]),
            ("--sx-primary-100", Palette[100]),
            ("--sx-primary-200", Palette[200]),
            ("--sx-primary-300", Palette[300]),
            ("--sx-primary-400", Palette[400]),
            ("--sx-primary-500", Palette[500]),
            ("--sx-primary-600", Palette[600]),
            ("--sx-primary-700", Palette[700]),
            ("--sx-primary-800", Palette[800]),
            ("--sx-primary-900", Palette[900]),
            ("--sx-color-brand-background-1", BrandBgHex),
            ("--sx-color-brand-foreground-1", BrandFgHex),
            ("--sx-color-on-brand", OnBrandHex),
            ("--sx-color-on-brand", OnBrandHex),
            ("--sx-color-brand-stroke-1", BrandStrokeHex),
            ("--color-brand-primary", BrandBgHex),
            ("--color-text-on-primary", OnBrandHex),
            ("--sx-font-scale", FontScale),
            ("--sx-density-scale", DensityScale)
        };

        __builder.OpenElement(0, "style");
        __builder.AddAttribute(1, "id", "brinorex-critical");

        // With 20 entries the loop uses sequence numbers 2 through 41, and the closing markup
        // takes 42, just below the fixed 43 used next. Adding entries pushes these numbers into
        // the range of the later fixed ones.
        var sequence = 2;
        var separator = "\n    :root {\n";
        foreach (var (name, value) in variables)
        {
            // The first separator opens the :root block. Each later separator ends the previous
            // declaration with a semicolon.
            __builder.AddMarkupContent(sequence++, separator + "        " + name + ": ");
            // Only the value is written as text content; the names and punctuation are written as
            // raw markup.
            __builder.AddContent(sequence++, value);
            separator = ";\n";
        }

        __builder.AddMarkupContent(sequence, ";\n    }\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\n\n");
        __builder.OpenElement(44, "script");
        __builder.AddMarkupContent(45, "\n    (function() {\n        // Immediately apply theme to prevent flash\n        var theme = '");
        // ResolvedMode is one of three fixed words, placed inside a JavaScript string literal.
        __builder.AddContent(46, ResolvedMode);
        __builder.AddMarkupContent(47, "';\n        if (theme === 'system') {\n            theme = window.matchMedia('(prefers-color-scheme: dark)').matches ? 'dark' : 'light';\n        }\n        document.documentElement.setAttribute('data-theme', theme);\n    })();\n");
        __builder.CloseElement();
    }
}
