using System.Globalization;
using System.Text.Json;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Tests.Sync;

/// <summary>
/// The library's embedded en.json as a localizer of its own, so these tests show English texts
/// without adding providers to the process-wide resource manager other tests read.
/// </summary>
internal sealed class EnglishTexts : IBrinoRexLocalizer
{
    private static readonly Dictionary<string, string> Texts = Load();

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(BrinoRexLocalizer).Assembly.GetManifestResourceStream("BrinoRex.Blazor.Resources.Locales.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    public string CultureName => "en-US";
    public string this[string key] => Texts.GetValueOrDefault(key, key);
    public string this[string key, params object?[] args] => string.Format(CultureInfo.InvariantCulture, this[key], args);
    public string GetIn(string key, string culture) => this[key];
    public string GetString(string key) => this[key];
    public event Action? Changed { add { } remove { } }
}
