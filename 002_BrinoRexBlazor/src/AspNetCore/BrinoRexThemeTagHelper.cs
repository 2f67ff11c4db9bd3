/*
 * Renders the saved theme into the server-sent html element: a JSON theme cookie is read over the
 * option defaults, the mode becomes a data-theme of light or dark, and a style block sets palette
 * and scale CSS variables on :root. The ten shades come from one seed colour mixed toward white
 * for 50 to 400 and toward black for 600 to 900, so the first response already carries the
 * colours.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using BrinoRex.Core;

namespace BrinoRex.Blazor.AspNetCore;

/// <summary>
/// Matches only &lt;html brinorex-theme&gt;. The marker attribute is removed so it never reaches the
/// page.
/// </summary>
[HtmlTargetElement("html", Attributes = "brinorex-theme")]
public sealed class BrinoRexThemeTagHelper : TagHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly BrinoRexAspNetCoreOptions _options;

    public BrinoRexThemeTagHelper(
        IHttpContextAccessor httpContextAccessor,
        IOptions<BrinoRexAspNetCoreOptions> options)
    {
        _httpContextAccessor = httpContextAccessor;
        _options = options.Value;
    }

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        output.Attributes.RemoveAll("brinorex-theme");

        var theme = ReadThemeFromCookies();

        var resolvedMode = ResolveThemeMode(theme.Mode);
        output.Attributes.SetAttribute("data-theme", resolvedMode);

        var criticalCss = GenerateCriticalCss(theme);
        // PostContent puts the style block after the element's existing content, just before the
        // closing html tag.
        output.PostContent.AppendHtml(
            $"\n<style id=\"brinorex-critical\">{criticalCss}</style>");
    }

    private ThemeSettings ReadThemeFromCookies()
    {
        // Option defaults go in first, so a missing HttpContext, cookie or property leaves them; a
        // cookie holding only "primary" keeps the configured mode.
        var settings = new ThemeSettings
        {
            Mode = _options.DefaultThemeMode,
            PrimaryColor = _options.DefaultPrimaryColor,
            FontScale = 1.0,
            DensityScale = 1.0,
        };

        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null) return settings;

        if (httpContext.Request.Cookies.TryGetValue(_options.ThemeCookieName, out var cookieValue) &&
            !string.IsNullOrWhiteSpace(cookieValue))
        {
            try
            {
                // Parse reads the whole cookie before any property is applied, so malformed JSON
                // lands in the catch with every setting still at its default.
                using var doc = JsonDocument.Parse(cookieValue);
                var root = doc.RootElement;

                if (root.TryGetProperty("mode", out var modeElement))
                {
                    // The cookie stores the mode as an integer; it is cast to ThemeMode and kept
                    // as the member's name, which ResolveThemeMode later matches
                    // case-insensitively.
                    var mode = modeElement.GetInt32();
                    settings.Mode = ((ThemeMode)mode).ToString();
                }

                if (root.TryGetProperty("primary", out var primaryElement))
                {
                    var primary = primaryElement.GetString();
                    // A colour that fails IsHexColor is ignored and the default stays.
                    if (primary is not null && IsHexColor(primary))
                        settings.PrimaryColor = primary;
                }

                if (root.TryGetProperty("fontScale", out var fontElement))
                    settings.FontScale = fontElement.GetDouble();

                if (root.TryGetProperty("densityScale", out var densityElement))
                    settings.DensityScale = densityElement.GetDouble();
            }
            catch (JsonException)
            {
            }
        }

        return settings;
    }

    private static bool IsHexColor(string value)
    {
        // Accepts an optional leading '#' and then 3, 6 or 8 hex digits: "#abc" and "112233" pass,
        // "#abcd" fails on length and "#12345G" on the digit check.
        var hex = value.StartsWith('#') ? value[1..] : value;
        return hex.Length is 3 or 6 or 8 && hex.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Only light and dark, in any letter case, are kept; System and anything else render as light.
    /// </summary>
    private static string ResolveThemeMode(string mode) =>
        mode.ToLowerInvariant() switch
        {
            "light" => "light",
            "dark" => "dark",
            _ => "light",
        };

    private static string GenerateCriticalCss(ThemeSettings settings)
    {
        var palette = GeneratePalette(settings.PrimaryColor);
        var sb = new StringBuilder();
        sb.Append(":root{");
        sb.Append($"--sx-primary-seed:{palette[500]};");
        sb.Append($"--sx-primary-50:{palette[50]};");
        sb.Append($"--sx-primary-100:{palette[100]};");
        sb.Append($"--sx-primary-200:{palette[200]};");
        sb.Append($"--sx-primary-300:{palette[300]};");
        sb.Append($"--sx-primary-400:{palette[400]};");
        sb.Append($"--sx-primary-500:{palette[500]};");
        sb.Append($"--sx-primary-600:{palette[600]};");
        sb.Append($"--sx-primary-700:{palette[700]};");
        sb.Append($"--sx-primary-800:{palette[800]};");
        sb.Append($"--sx-primary-900:{palette[900]};");
        // Invariant formatting keeps a dot as the decimal separator, so 1.25 stays 1.25 even under
        // a request culture such as de-DE that would print 1,25.
        sb.Append($"--sx-font-scale:{settings.FontScale.ToString(System.Globalization.CultureInfo.InvariantCulture)};");
        sb.Append($"--sx-density-scale:{settings.DensityScale.ToString(System.Globalization.CultureInfo.InvariantCulture)};");
        sb.Append('}');
        return sb.ToString();
    }

    private static Dictionary<int, string> GeneratePalette(string seedHex)
    {
        // Weights are the share of white or black: the 200 shade of a seed #204080 is half white,
        // giving #8F9FBF after Mix truncates each channel.
        return new Dictionary<int, string>
        {
            [50] = Mix("#FFFFFF", seedHex, 0.90),
            [100] = Mix("#FFFFFF", seedHex, 0.70),
            [200] = Mix("#FFFFFF", seedHex, 0.50),
            [300] = Mix("#FFFFFF", seedHex, 0.30),
            [400] = Mix("#FFFFFF", seedHex, 0.10),
            [500] = seedHex,
            [600] = Mix("#000000", seedHex, 0.10),
            [700] = Mix("#000000", seedHex, 0.30),
            [800] = Mix("#000000", seedHex, 0.50),
            [900] = Mix("#000000", seedHex, 0.70),
        };
    }

    private static string Mix(string color1, string color2, double weight)
    {
        (int r, int g, int b) = ParseHex(color1);
        (int r2, int g2, int b2) = ParseHex(color2);
        // weight is color1's share and 1 minus weight is color2's; the cast truncates, so 255 ×
        // 0.5 + 32 × 0.5 = 143.5 becomes 143, written 8F.
        var r3 = (int)(r * weight + r2 * (1.0 - weight));
        var g3 = (int)(g * weight + g2 * (1.0 - weight));
        var b3 = (int)(b * weight + b2 * (1.0 - weight));
        return $"#{r3:X2}{g3:X2}{b3:X2}";
    }

    private static (int r, int g, int b) ParseHex(string hex)
    {
        // A 3-digit value is doubled per digit, "#abc" to "aabbcc"; with 8 digits only the first
        // six are read, so the last pair never reaches the mixed shades.
        hex = hex.TrimStart('#');
        if (hex.Length == 3)
            hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
        return (Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));
    }

    private sealed class ThemeSettings
    {
        public string Mode { get; set; } = "System";
        public string PrimaryColor { get; set; } = "#3B82F6";
        public double FontScale { get; set; } = 1.0;
        public double DensityScale { get; set; } = 1.0;
    }
}
