using System.Globalization;

namespace BrinoRex.Core;

/// <summary>Old and new culture names of a locale switch.</summary>
public sealed class LocaleChangedEventArgs : EventArgs
{
    public LocaleChangedEventArgs(string oldCulture, string newCulture)
    {
        OldCulture = oldCulture;
        NewCulture = newCulture;
    }

    public string OldCulture { get; }
    public string NewCulture { get; }
}

/// <summary>
/// The UI culture of the current user/circuit.
/// </summary>
public interface ILocaleState
{
    string CultureName { get; }
    void SetCulture(string cultureName);
    event Action? Changed;
    event Action<LocaleChangedEventArgs>? CultureChanged;
}

/// <summary>
/// Starts from the saved <c>locale_culture</c> preference or the request's UI culture;
/// <see cref="SetCulture"/> switches the thread cultures, saves the choice and tells listeners.
/// </summary>
public sealed class LocaleState : ILocaleState
{
    public const string CultureKey = "locale_culture";

    private readonly IUserPreferences? _prefs;

    public LocaleState(IUserPreferences? preferences = null)
    {
        _prefs = preferences;
        var current = CultureInfo.CurrentUICulture.Name;
        var saved = _prefs?.Get(CultureKey, "") ?? "";
        CultureName = TryGetCulture(saved, out var culture) ? culture.Name
            : string.IsNullOrEmpty(current) ? "en-US" : current;
    }

    public string CultureName { get; private set; }

    public event Action? Changed;
    public event Action<LocaleChangedEventArgs>? CultureChanged;

    /// <summary>
    /// Unknown culture names throw; setting the current culture again does nothing.
    /// </summary>
    public void SetCulture(string cultureName)
    {
        if (!TryGetCulture(cultureName, out var culture))
            throw new CultureNotFoundException(nameof(cultureName), cultureName, "Unknown culture.");

        if (string.Equals(CultureName, culture.Name, StringComparison.OrdinalIgnoreCase))
            return;

        var old = CultureName;
        CultureName = culture.Name;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        _prefs?.Set(CultureKey, culture.Name);

        CultureChanged?.Invoke(new LocaleChangedEventArgs(old, culture.Name));
        Changed?.Invoke();
    }

    private static bool TryGetCulture(string? name, out CultureInfo culture)
    {
        culture = CultureInfo.InvariantCulture;
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            culture = CultureInfo.GetCultureInfo(name, predefinedOnly: true);
            return !string.IsNullOrEmpty(culture.Name);
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }
}

/// <summary>A language the UI offers, by culture name and its own name for itself.</summary>
public sealed record LanguageOption(string CultureName, string NativeName)
{
    /// <summary>Short text badge for the language: its two-letter code in capitals ("en-US" → "EN").</summary>
    public string TextIcon => (CultureName.Split('-', '_')[0] is { Length: > 0 } code ? code : CultureName).ToUpperInvariant();
}

/// <summary>Lists the languages a language picker offers.</summary>
public interface ILanguageProvider
{
    IReadOnlyList<LanguageOption> GetSupportedLanguages();
}

/// <summary>
/// Offers the given cultures (by default the ones the built-in texts are written for), each by its own name.
/// </summary>
public sealed class DefaultLanguageProvider : ILanguageProvider
{
    private readonly IReadOnlyList<LanguageOption> _languages;

    public DefaultLanguageProvider(IEnumerable<string>? cultureNames = null)
    {
        _languages = cultureNames is null ? DefaultLanguages : cultureNames
            .Select(name => DefaultLanguages.FirstOrDefault(l => string.Equals(l.CultureName, name, StringComparison.OrdinalIgnoreCase))
                ?? new LanguageOption(name, CultureInfo.GetCultureInfo(name).NativeName))
            .ToList();
    }

    public static IReadOnlyList<LanguageOption> DefaultLanguages { get; } =
    [
        new("en-US", "English"),
        new("zh-CN", "简体中文"),
        new("zh-TW", "繁體中文"),
        new("ja-JP", "日本語"),
        new("ar", "العربية"),
    ];

    public IReadOnlyList<LanguageOption> GetSupportedLanguages() => _languages;
}
