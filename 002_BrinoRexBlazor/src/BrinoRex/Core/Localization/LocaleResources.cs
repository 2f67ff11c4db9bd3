using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace BrinoRex.Core.Localization;

/// <summary>
/// A source of localized texts for one culture at a time. Higher <see cref="Priority"/> wins.
/// </summary>
public interface ILocaleResourceProvider
{
    int Priority { get; }

    /// <summary>The texts for exactly this culture name, or null when the source has none.</summary>
    IReadOnlyDictionary<string, string>? GetResources(string culture);

    /// <summary>Loads the culture ahead of the first synchronous lookup.</summary>
    ValueTask PreloadAsync(string culture);
}

/// <summary>
/// Reads flat JSON locale files (key → text) embedded in an assembly as
/// <c>{baseName}.{culture}.json</c>, e.g. <c>BrinoRex.Blazor.Resources.Locales.en.json</c>.
/// Each culture is read once and cached.
/// </summary>
public sealed class EmbeddedResourceProvider : ILocaleResourceProvider
{
    private readonly Assembly _assembly;
    private readonly string _baseName;
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public EmbeddedResourceProvider(Assembly assembly, string baseName, int priority = 0)
    {
        _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        _baseName = baseName ?? throw new ArgumentNullException(nameof(baseName));
        Priority = priority;
    }

    public int Priority { get; }

    public IReadOnlyDictionary<string, string>? GetResources(string culture) =>
        string.IsNullOrEmpty(culture) ? null : _cache.GetOrAdd(culture, Load);

    public ValueTask PreloadAsync(string culture)
    {
        GetResources(culture);
        return ValueTask.CompletedTask;
    }

    private IReadOnlyDictionary<string, string>? Load(string culture)
    {
        using var stream = _assembly.GetManifestResourceStream($"{_baseName}.{culture}.json");
        if (stream is null) return null;
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        return values is null ? null : new Dictionary<string, string>(values, StringComparer.Ordinal);
    }
}

/// <summary>
/// The process-wide text store: texts added in code plus the registered providers.
/// A lookup walks the culture's chain (zh-CN → zh → en-US → en); within one culture, texts
/// added in code win, then providers by descending priority.
/// </summary>
public sealed class LocaleResourceManager
{
    private readonly object _gate = new();
    private ILocaleResourceProvider[] _providers = [];
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _added = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<ILocaleResourceProvider> Providers => _providers;

    public void AddProvider(ILocaleResourceProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (_gate)
        {
            if (_providers.Contains(provider)) return;
            _providers = _providers.Append(provider).OrderByDescending(p => p.Priority).ToArray();
        }
    }

    public void Add(string culture, string key, string text) =>
        _added.GetOrAdd(culture, _ => new ConcurrentDictionary<string, string>(StringComparer.Ordinal))[key] = text;

    public async Task PreloadAsync(IEnumerable<string> cultures)
    {
        foreach (var culture in cultures)
            foreach (var name in CultureChain(culture))
                foreach (var provider in _providers)
                    await provider.PreloadAsync(name);
    }

    /// <summary>The text for the key, or null when no culture in the chain has it.</summary>
    public string? Find(string culture, string key)
    {
        foreach (var name in CultureChain(culture))
        {
            if (_added.TryGetValue(name, out var added) && added.TryGetValue(key, out var text))
                return text;
            foreach (var provider in _providers)
            {
                if (provider.GetResources(name) is { } values && values.TryGetValue(key, out text))
                    return text;
            }
        }
        return null;
    }

    /// <summary>"zh-Hans-CN" gives zh-Hans-CN, zh-Hans, zh, then the English fallback en-US, en.</summary>
    public static IEnumerable<string> CultureChain(string? culture)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var name = culture ?? "";
        while (!string.IsNullOrEmpty(name))
        {
            if (seen.Add(name)) yield return name;
            var dash = name.LastIndexOf('-');
            name = dash > 0 ? name[..dash] : "";
        }
        foreach (var fallback in new[] { "en-US", "en" })
            if (seen.Add(fallback)) yield return fallback;
    }
}
