/*
 * Holds fixed (value, label) option lists for language, theme and time zone settings. It also
 * provides value-only arrays derived from those lists, and lookups that turn a stored value back
 * into its display label.
 */
namespace BrinoRex.Blazor.Components.Identity;

public static class SxIdentityOptionSets
{
    public static IReadOnlyList<(string value, string label)> Languages { get; } =
    [
        ("en-US", "English (US)"),
        ("zh-CN", "Chinese (Simplified)"),
        ("zh-TW", "Chinese (Traditional)"),
        ("ja-JP", "Japanese"),
        ("ko-KR", "Korean"),
        ("de-DE", "German"),
        ("fr-FR", "French"),
        ("es-ES", "Spanish"),
    ];

    public static IReadOnlyList<(string value, string label)> Themes { get; } =
    [
        ("system", "System Default"),
        ("light", "Light"),
        ("dark", "Dark"),
    ];

    public static IReadOnlyList<(string value, string label)> Timezones { get; } =
    [
        ("UTC", "UTC"),
        ("America/New_York", "Eastern Time (US)"),
        ("America/Chicago", "Central Time (US)"),
        ("America/Denver", "Mountain Time (US)"),
        ("America/Los_Angeles", "Pacific Time (US)"),
        ("Europe/London", "London"),
        ("Europe/Paris", "Paris"),
        ("Europe/Berlin", "Berlin"),
        ("Asia/Shanghai", "Shanghai"),
        ("Asia/Tokyo", "Tokyo"),
        ("Asia/Seoul", "Seoul"),
        ("Australia/Sydney", "Sydney"),
    ];

    /// <summary>
    /// These arrays are built from the lists above during static initialization, which runs in
    /// declaration order, so the lists must stay declared before them; the values keep the order of
    /// the lists.
    /// </summary>
    public static IReadOnlyList<string> LanguageValues { get; } = Languages.Select(option => option.value).ToArray();
    public static IReadOnlyList<string> ThemeValues { get; } = Themes.Select(option => option.value).ToArray();
    public static IReadOnlyList<string> TimezoneValues { get; } = Timezones.Select(option => option.value).ToArray();

    public static string GetLanguageLabel(string? value) => GetLabel(Languages, value);

    public static string GetThemeLabel(string? value) => GetLabel(Themes, value);

    public static string GetTimezoneLabel(string? value) => GetLabel(Timezones, value);

    /// <summary>
    /// Matching is exact and case-sensitive: ja-JP returns Japanese, while ja-jp finds no entry and
    /// comes back unchanged; a null or empty value gives Not set.
    /// </summary>
    private static string GetLabel(IReadOnlyList<(string value, string label)> options, string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "Not set";

        foreach (var option in options)
        {
            if (string.Equals(option.value, value, StringComparison.Ordinal))
                return option.label;
        }

        // An unknown value falls back to the raw value, so a readable string is still shown.
        return value;
    }
}
