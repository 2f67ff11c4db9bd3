using Microsoft.JSInterop;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// JS interop backed <see cref="IUserPreferences"/> that stores values in
/// <c>localStorage</c> via the browser. This provides cross-session persistence
/// without requiring a database or backend.
/// </summary>
public sealed class BrowserUserPreferences : IUserPreferences, IUserPreferencesChangeNotifier
{
    private readonly IJSInProcessRuntime? _js;
    private string? _userPrefix;

    /// <summary>
    /// Only an in-process runtime (WebAssembly) is kept; on any other runtime this is null and
    /// every read returns the default and every write is dropped.
    /// </summary>
    public BrowserUserPreferences(IJSRuntime js) =>
        _js = js as IJSInProcessRuntime;

    /// <summary>
    /// Scopes every key this preference store reads/writes under
    /// <c>user:{userId}:</c> so per-user UI state (sidebar collapse, chat panel, etc.)
    /// never bleeds between accounts that share a browser. Pass <c>null</c> on sign-out
    /// or when unauthenticated to fall back to the shared (anonymous) keyspace.
    /// </summary>
    public void SetUserId(string? userId)
    {
        // An empty id is treated like null, so it uses the shared anonymous keys instead of a
        // "user::" prefix.
        _userPrefix = string.IsNullOrEmpty(userId) ? null : $"user:{userId}:";
        // Raised on every call, even when the prefix did not change, so listeners reload values
        // for the new scope.
        ScopeChanged?.Invoke();
    }

    /// <inheritdoc />
    public event Action? ScopeChanged;

    /// <inheritdoc />
    public event Action<string>? PreferenceChanged;

    /// <summary>
    /// With user "42", key "sidebar" becomes "user:42:sidebar"; without a user the raw key is used.
    /// </summary>
    private string ScopedKey(string key)
        => _userPrefix is null ? key : $"{_userPrefix}{key}";

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "localStorage.getItem/setItem with string types is safe for trimming.")]
    private string? GetRaw(string key)
    {
        if (_js is null) return null;
        try
        {
            return _js.Invoke<string?>("localStorage.getItem", ScopedKey(key));
        }
        catch
        {
            // Any interop failure reads as a missing value, so callers fall back to their default.
            return null;
        }
    }

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "localStorage.getItem/setItem with string types is safe for trimming.")]
    private void SetRaw(string key, string value)
    {
        if (_js is null) return;
        try
        {
            _js.InvokeVoid("localStorage.setItem", ScopedKey(key), value);
        }
        catch
        {
            // Silent fail — preferences are non-critical
        }
    }

    public string Get(string key, string defaultValue) =>
        GetRaw(key) ?? defaultValue;

    public void Set(string key, string value)
    {
        SetRaw(key, value);
        // The change event fires even when the write was dropped or failed, so listeners may see a
        // value that was not stored.
        PreferenceChanged?.Invoke(key);
    }

    public bool Get(string key, bool defaultValue)
    {
        var raw = GetRaw(key);
        return raw is not null && bool.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    public void Set(string key, bool value)
    {
        // Stored lowercase ("true"/"false"); bool.TryParse ignores case, so reading accepts either
        // form.
        SetRaw(key, value.ToString().ToLowerInvariant());
        PreferenceChanged?.Invoke(key);
    }

    public double Get(string key, double defaultValue)
    {
        var raw = GetRaw(key);
        // Read and write both use the invariant culture, so "0.5" round-trips regardless of the
        // user's locale.
        return raw is not null &&
                double.TryParse(raw, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultValue;
    }

    public void Set(string key, double value)
    {
        SetRaw(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        PreferenceChanged?.Invoke(key);
    }

    public int Get(string key, int defaultValue)
    {
        var raw = GetRaw(key);
        // Ints are written and parsed with the current culture, unlike doubles.
        return raw is not null && int.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    public void Set(string key, int value)
    {
        SetRaw(key, value.ToString());
        PreferenceChanged?.Invoke(key);
    }
}
