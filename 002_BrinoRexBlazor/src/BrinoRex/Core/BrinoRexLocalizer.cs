using System.Globalization;
using BrinoRex.Core.Localization;

namespace BrinoRex.Core;

/// <summary>
/// Looks up UI texts by key for the current culture. A missing key returns the key itself.
/// </summary>
public interface IBrinoRexLocalizer
{
    string CultureName { get; }
    string this[string key] { get; }
    /// <summary>The text formatted with <paramref name="args"/> ({0}, {1} …).</summary>
    string this[string key, params object?[] args] { get; }
    /// <summary>The text in a given culture rather than the current one.</summary>
    string GetIn(string key, string culture);
    string GetString(string key);
    /// <summary>Raised after the culture changed, so components re-render.</summary>
    event Action? Changed;
}

/// <summary>
/// Scoped localizer over the process-wide <see cref="ResourceManager"/>; follows the
/// <see cref="ILocaleState"/> of its scope when there is one.
/// </summary>
public sealed class BrinoRexLocalizer : IBrinoRexLocalizer, IDisposable
{
    public static LocaleResourceManager ResourceManager { get; } = new();

    public static void AddProvider(ILocaleResourceProvider provider) => ResourceManager.AddProvider(provider);

    public static void Add(string culture, string key, string text) => ResourceManager.Add(culture, key, text);

    public static Task PreloadAsync(IEnumerable<string> cultures) => ResourceManager.PreloadAsync(cultures);

    private readonly ILocaleState? _locale;

    public BrinoRexLocalizer(ILocaleState? locale = null)
    {
        _locale = locale;
        if (_locale is not null)
            _locale.Changed += OnLocaleChanged;
    }

    public string CultureName => _locale?.CultureName ?? CultureInfo.CurrentUICulture.Name;

    public event Action? Changed;

    public string this[string key] => GetIn(key, CultureName);

    public string this[string key, params object?[] args]
    {
        get
        {
            var format = this[key];
            if (args is null || args.Length == 0) return format;
            try
            {
                return string.Format(GetCulture(CultureName), format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }
    }

    public string GetString(string key) => this[key];

    public string GetIn(string key, string culture) =>
        string.IsNullOrEmpty(key) ? key : ResourceManager.Find(culture, key) ?? key;

    private void OnLocaleChanged() => Changed?.Invoke();

    private static CultureInfo GetCulture(string name)
    {
        try { return CultureInfo.GetCultureInfo(name); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    public void Dispose()
    {
        if (_locale is not null)
            _locale.Changed -= OnLocaleChanged;
    }
}
