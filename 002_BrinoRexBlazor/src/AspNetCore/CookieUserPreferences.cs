using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using System.Text.Json;
using BrinoRex.Core;

namespace BrinoRex.Blazor.AspNetCore;

/// <summary>
/// Cookie + localStorage implementation of IUserPreferences for ASP.NET Blazor.
/// Implements IAsyncUserPreferences for unified async access.
/// For Server mode: Uses IHttpContextAccessor to read cookies and JS interop to persist to localStorage + cookies
/// For InteractiveWebAssembly mode: Uses JS interop directly
/// </summary>
public sealed class CookieUserPreferences : IUserPreferences, IAsyncUserPreferences, IUserPreferencesChangeNotifier, IDisposable
{
    private readonly IHttpContextAccessor  _httpContextAccessor;
    private readonly IJSRuntime            _jsRuntime;
    private readonly BrinoRexAspNetCoreOptions _options;
    private readonly Dictionary<string, string> _cache                    = new();
    private          bool                       _initialized              = false;
    private          bool                       _hasWarnedAboutMissingScript = false;

    /// <summary>
    /// Event raised when a preference value changes.
    /// </summary>
    public event Action<string>? PreferenceChanged;
    
    /// <summary>
    /// Initializes a new instance of CookieUserPreferences.
    /// </summary>
    /// <param name="httpContextAccessor">HTTP context accessor for server-side cookie reading.</param>
    /// <param name="jsRuntime">JS runtime for localStorage and cookie persistence.</param>
    /// <param name="options">BrinoRex configuration options.</param>
    public CookieUserPreferences(
        IHttpContextAccessor httpContextAccessor,
        IJSRuntime jsRuntime,
        IOptions<BrinoRexAspNetCoreOptions> options)
    {
        _httpContextAccessor = httpContextAccessor;
        _jsRuntime = jsRuntime;
        _options = options.Value;
        InitializeFromCookies();
    }
    
    /// <summary>
    /// Synchronously reads preferences from cookie during first render.
    /// This eliminates the "flash of white" by applying theme before first paint.
    /// </summary>
    private void InitializeFromCookies()
    {
        if (_initialized) return;
        _initialized = true;
        
        // Read from ALL cookies synchronously (critical for avoiding flash of white)
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null) return;

        // Read Theme cookie (JSON format)
        if (httpContext.Request.Cookies.TryGetValue(_options.ThemeCookieName, out var themeCookie))
        {
            ParseThemeCookie(themeCookie);
        }

        // Read Locale cookie (Custom pipe-separated format)
        if (!string.IsNullOrEmpty(_options.LocaleCookieName) && 
            httpContext.Request.Cookies.TryGetValue(_options.LocaleCookieName, out var localeCookie))
        {
            ParseLocaleCookie(localeCookie);
        }
    }
    
    /// <summary>
    /// Parses theme cookie JSON format and maps to individual preference keys.
    /// A malformed cookie is ignored and defaults are used instead.
    /// Example: {"mode":0,"primary":"#007ACC","primaryName":"Color_Name_Azure","designStyle":"Pebble"}
    /// </summary>
    private void ParseThemeCookie(string cookie)
    {
        if (string.IsNullOrWhiteSpace(cookie)) return;

        try
        {
            // Keys already written to the cache stay there if a later property fails to parse, so
            // a partly bad cookie can leave some theme values set and others at their defaults.
            using var doc = JsonDocument.Parse(cookie);
            var root = doc.RootElement;
            
            // Map JSON properties to individual keys for IUserPreferences
            if (root.TryGetProperty("mode", out var modeProp))
                _cache["theme_mode"] = modeProp.GetInt32().ToString();
                
            if (root.TryGetProperty("primary", out var primaryProp))
                _cache["theme_primary_hex"] = primaryProp.GetString() ?? _options.DefaultPrimaryColor;
                
            if (root.TryGetProperty("primaryName", out var nameProp))
                _cache["theme_primary_name"] = nameProp.GetString() ?? "Color_Name_Blue";
                
            // designStyle may be stored as a number or as a name such as "Pebble", so it is kept
            // as raw text. BuildThemeCookieJson later parses it as an int, and a name falls back
            // to DesignStyle.Ambient.
            if (root.TryGetProperty("designStyle", out var styleProp))
                _cache["theme_design_style"] = ReadJsonValueAsString(styleProp);
                
            if (root.TryGetProperty("background", out var bgProp))
                _cache["theme_bg_hex"] = bgProp.GetString() ?? "";
                
            // recentColors is accepted either as one comma-joined string or as a JSON array.
            // Either way the cache holds a comma-joined string, because that is the form
            // BuildThemeCookieJson writes back.
            if (root.TryGetProperty("recentColors", out var recentProp))
                _cache["theme_recent_colors"] = ReadRecentColors(recentProp);

            // Doubles are formatted with the invariant culture, so 1.25 stays "1.25" even where
            // the server culture uses a comma. The Get and ParseDoubleOrDefault readers rely on
            // this.
            if (root.TryGetProperty("fontScale", out var fontScaleProp))
                _cache["theme_font_scale"] = fontScaleProp.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (root.TryGetProperty("densityScale", out var densityScaleProp))
                _cache["theme_density_scale"] = densityScaleProp.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed cookie - use defaults, will be overwritten on next save
        }
    }

    private static string ReadJsonValueAsString(JsonElement element)
    {
        // Booleans become "true" and "false" in lower case, the same form that Set(string, bool)
        // writes. Null, objects and arrays become an empty string.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => bool.TrueString.ToLowerInvariant(),
            JsonValueKind.False => bool.FalseString.ToLowerInvariant(),
            _ => ""
        };
    }

    private static string ReadRecentColors(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
            return element.GetString() ?? "";

        if (element.ValueKind != JsonValueKind.Array)
            return "";

        // Non-string entries and blank strings are dropped. For example, ["#fff", 3, " ", "#000"]
        // gives "#fff,#000".
        var colors = element.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value));

        return string.Join(",", colors);
    }
    
    /// <summary>
    /// Parses custom locale cookie format: "c=zh-CN|uic=zh-CN"
    /// </summary>
    private void ParseLocaleCookie(string cookie)
    {
        if (string.IsNullOrWhiteSpace(cookie)) return;
        
        // Only the first "c=" segment is considered; "uic=" segments are skipped. If that first
        // culture is not supported, the loop stops without using any later "c=" segment. For
        // example, "uic=fr|c=xx|c=de" leaves locale_culture unset.
        var parts = cookie.Split('|', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            // Only parse the culture (UI language)
            // Cookie key 'uic' is for UI culture; we only expose 'locale_culture' key
            if (part.StartsWith("c=", StringComparison.OrdinalIgnoreCase))
            {
                var culture = part[2..];
                if (IsValidCulture(culture))
                {
                    _cache["locale_culture"] = culture;
                    return; // Stop after finding valid culture
                }
                break;
            }
        }
    }
    
    /// <summary>
    /// Validates that the culture is in the supported locales list.
    /// </summary>
    private bool IsValidCulture(string culture)
    {
        // Matching ignores case, so "zh-cn" is accepted. The cookie's own casing is cached and
        // written back, not the casing in the configured list.
        return _options.SupportedCultures.Contains(culture, StringComparer.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Determines if a key should use localStorage persistence (long-term storage).
    /// </summary>
    private static bool IsLocalStorageKey(string key)
    {
        // Keys that should persist in localStorage indefinitely
        // Theme keys (theme_mode, theme_primary_hex, etc.) are stored in cookies only
        // Locale keys are also cookie-only
        if (key.StartsWith("theme_", StringComparison.Ordinal)) return false;
        if (key == "locale_culture") return false;
        return true;
    }
    
    private async Task<string?> GetFromLocalStorageAsync(string key)
    {
        try
        {
            // Before the circuit is interactive (during prerendering), or after it disconnects,
            // the interop call throws. Treating that as "not stored" lets callers fall back to
            // their defaults.
            return await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", key);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (JSDisconnectedException)
        {
            return null;
        }
        catch (JSException)
        {
            return null;
        }
    }
    
    // ==========================================
    // SYNCHRONOUS API - Returns cached values
    // ==========================================
    
    /// <summary>
    /// Gets a cached preference value.
    /// </summary>
    /// <param name="key">The preference key.</param>
    /// <param name="defaultValue">The value to return if the key doesn't exist.</param>
    /// <returns>The cached value or defaultValue if not found.</returns>
    public string Get(string key, string defaultValue)
    {
        // The synchronous getters only see the cookie values read at construction, plus values
        // already set or loaded through GetAsync. They never read localStorage.
        return _cache.TryGetValue(key, out var value) ? value : defaultValue;
    }
    
    /// <summary>
    /// Sets a cached preference value.
    /// </summary>
    /// <param name="key">The preference key.</param>
    /// <param name="value">The value to set.</param>
    public void Set(string key, string value)
    {
        // Cache first, then persist. BuildThemeCookieJson reads every theme value back from the
        // cache, so the new value must already be in it when the cookie JSON is built.
        _cache[key] = value;
        // The result is discarded on purpose (fire-and-forget). SetCookieAsync catches its own
        // exceptions, so the discarded task never faults. The listener below may run before the
        // cookie or localStorage write has finished.
        _ = SetCookieAsync(key, value);
        PreferenceChanged?.Invoke(key);
    }

    /// <summary>
    /// Gets a cached boolean preference value.
    /// </summary>
    public bool Get(string key, bool defaultValue)
    {
        return _cache.TryGetValue(key, out var value) && bool.TryParse(value, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Sets a cached boolean preference value.
    /// </summary>
    public void Set(string key, bool value)
    {
        Set(key, value.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Gets a cached double preference value.
    /// </summary>
    public double Get(string key, double defaultValue)
    {
        // Culture-invariant parsing matches the invariant formatting in Set(string, double). The
        // int getter has no culture argument, so it uses the current culture.
        return _cache.TryGetValue(key, out var value) && double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Sets a cached double preference value.
    /// </summary>
    public void Set(string key, double value)
    {
        Set(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Gets a cached integer preference value.
    /// </summary>
    public int Get(string key, int defaultValue)
    {
        return _cache.TryGetValue(key, out var value) && int.TryParse(value, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Sets a cached integer preference value.
    /// </summary>
    public void Set(string key, int value)
    {
        Set(key, value.ToString());
    }
    
    /// <summary>
    /// Gets a preference value asynchronously with localStorage as fallback.
    /// </summary>
    /// <param name="key">The preference key.</param>
    /// <param name="defaultValue">The value to return if the key doesn't exist.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The preference value or defaultValue if not found.</returns>
    public async ValueTask<string> GetAsync(string key, string defaultValue, CancellationToken ct = default)
    {
        // Cache already populated from cookies during construction
        if (_cache.TryGetValue(key, out var value))
            return value;
        
        // Check localStorage for long-term keys
        if (IsLocalStorageKey(key))
        {
            var stored = await GetFromLocalStorageAsync(key);
            if (stored != null)
            {
                // A value found in localStorage is cached, so later synchronous Get calls return
                // it without another interop call.
                _cache[key] = stored;
                return stored;
            }
        }
        
        // Theme and locale keys never consult localStorage. When they are absent from the cache,
        // the default is returned, even if the browser has stored something under that key.
        return defaultValue;
    }
    
    /// <summary>
    /// Sets a preference value, persisting to cookie and localStorage.
    /// </summary>
    /// <param name="key">The preference key.</param>
    /// <param name="value">The value to set.</param>
    /// <param name="ct">Cancellation token.</param>
    public async ValueTask SetAsync(string key, string value, CancellationToken ct = default)
    {
        _cache[key] = value;
        await SetCookieAsync(key, value);
        PreferenceChanged?.Invoke(key);
    }

    /// <summary>
    /// Gets a boolean preference value asynchronously.
    /// </summary>
    public async ValueTask<bool> GetAsync(string key, bool defaultValue, CancellationToken ct = default)
    {
        // string.Empty stands in for "not found". An empty stored value is also treated as
        // missing, so it yields defaultValue.
        var stored = await GetAsync(key, string.Empty, ct);
        return !string.IsNullOrEmpty(stored) && bool.TryParse(stored, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Sets a boolean preference value asynchronously.
    /// </summary>
    public async ValueTask SetAsync(string key, bool value, CancellationToken ct = default)
    {
        _cache[key] = value.ToString().ToLowerInvariant();
        await SetCookieAsync(key, value.ToString().ToLowerInvariant());
        PreferenceChanged?.Invoke(key);
    }

    /// <summary>
    /// Gets a double preference value asynchronously.
    /// </summary>
    public async ValueTask<double> GetAsync(string key, double defaultValue, CancellationToken ct = default)
    {
        var stored = await GetAsync(key, string.Empty, ct);
        return !string.IsNullOrEmpty(stored) && double.TryParse(stored, System.Globalization.CultureInfo.InvariantCulture, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Sets a double preference value asynchronously.
    /// </summary>
    public async ValueTask SetAsync(string key, double value, CancellationToken ct = default)
    {
        var val = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _cache[key] = val;
        await SetCookieAsync(key, val);
        PreferenceChanged?.Invoke(key);
    }

    /// <summary>
    /// Gets an integer preference value asynchronously.
    /// </summary>
    public async ValueTask<int> GetAsync(string key, int defaultValue, CancellationToken ct = default)
    {
        var stored = await GetAsync(key, string.Empty, ct);
        return !string.IsNullOrEmpty(stored) && int.TryParse(stored, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Sets an integer preference value asynchronously.
    /// </summary>
    public async ValueTask SetAsync(string key, int value, CancellationToken ct = default)
    {
        var val = value.ToString();
        _cache[key] = val;
        await SetCookieAsync(key, val);
        PreferenceChanged?.Invoke(key);
    }
    
    /// <summary>
    /// Persists preference to cookie. For theme/locale keys, builds proper cookie format.
    /// For other keys, falls back to localStorage.
    /// </summary>
    private async Task SetCookieAsync(string key, string value)
    {
        try
        {
            // Theme keys: Build JSON cookie with all theme values
            if (key.StartsWith("theme_"))
            {
                var json = BuildThemeCookieJson();
                await _jsRuntime.InvokeVoidAsync("BrinoRex.setCookie", 
                    _options.ThemeCookieName, 
                    json, 
                    (int)_options.CookieExpiration.TotalDays);
                return;
            }
            
            // Locale key: Build custom format cookie
            if (key == "locale_culture" && !string.IsNullOrEmpty(_options.LocaleCookieName))
            {
                // Both the culture and the UI culture are set to the same value, in the
                // "c=...|uic=..." form that ParseLocaleCookie reads back.
                var localeValue = $"c={value}|uic={value}";
                await _jsRuntime.InvokeVoidAsync("BrinoRex.setCookie", 
                    _options.LocaleCookieName, 
                    localeValue, 
                    (int)_options.CookieExpiration.TotalDays);
                return;
            }
            
            // Non-theme/locale keys: use localStorage for persistence
            // This prevents pollution of theme/locale cookies with temporary/session-specific keys
            if (IsLocalStorageKey(key))
            {
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, value);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (JSDisconnectedException)
        {
        }
        catch (JSException ex)
        {
            // Only warn once to avoid console spam
            if (!_hasWarnedAboutMissingScript)
            {
                _hasWarnedAboutMissingScript = true;
                Console.WriteLine($@"
╔══════════════════════════════════════════════════════════════════════╗
║  [BrinoRex] Cookie persistence failed - Script not loaded!             ║
║                                                                      ║
║  Add this script to your HTML (before blazor.server.js):             ║
║  <script src=""_content/BrinoRex.Blazor/js/brinorex-interop.js""></script> ║
║                                                                      ║
║  See: docs/ASPNETCORE_INTEGRATION.md for full setup guide.           ║
╚══════════════════════════════════════════════════════════════════════╝
Error details: {ex.Message}
");
            }
        }
        catch (Exception ex)
        {
            // Catch any other unexpected exceptions (e.g., serialization failures)
            Console.WriteLine($"[BrinoRex] Unexpected error in cookie persistence: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Builds the JSON cookie value for theme preferences.
    /// </summary>
    private string BuildThemeCookieJson()
    {
        // The defaults here should match those applied by the cookie reader and by consumers of
        // these keys. Otherwise, the first save writes values the UI did not show.
        var mode = Get("theme_mode", ((int)ThemeMode.Auto).ToString());
        var primary = Get("theme_primary_hex", _options.DefaultPrimaryColor);
        var primaryName = Get("theme_primary_name", "Color_Name_Blue");
        var designStyle = Get("theme_design_style", ((int)DesignStyle.Ambient).ToString());
        var background = Get("theme_bg_hex", "");
        var recentColors = Get("theme_recent_colors", "#3B82F6,#0078d4,#107c10,#d83b01,#5c2d91");
        var fontScale = Get("theme_font_scale", "1.0");
        var densityScale = Get("theme_density_scale", "1.0");
        
        // Member names become the JSON property names read by ParseThemeCookie. Renaming one
        // silently drops that value on the next load.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            mode = ParseIntOrDefault(mode, (int)ThemeMode.Auto),
            primary = primary,
            primaryName = primaryName,
            designStyle = ParseIntOrDefault(designStyle, (int)DesignStyle.Ambient),
            background = background,
            recentColors = recentColors,
            fontScale = ParseDoubleOrDefault(fontScale, 1.0),
            densityScale = ParseDoubleOrDefault(densityScale, 1.0)
        });
        
        return json;
    }
    
    /// <summary>
    /// Parses an integer value or returns the default value if parsing fails.
    /// </summary>
    private static int ParseIntOrDefault(string value, int defaultValue)
    {
        // Unlike the public int getters, this parses with the invariant culture, so a value like
        // "2" always parses regardless of server culture.
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var result) 
            ? result 
            : defaultValue;
    }

    /// <summary>
    /// Parses a double value or returns the default value if parsing fails.
    /// </summary>
    private static double ParseDoubleOrDefault(string value, double defaultValue)
    {
        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result) 
            ? result 
            : defaultValue;
    }
    
    /// <summary>
    /// Releases resources used by the preferences instance.
    /// </summary>
    public void Dispose()
    {
        // Only the cache is cleared, and event subscribers are not removed. A Get call after
        // disposal returns the default values.
        _cache.Clear();
    }
}
