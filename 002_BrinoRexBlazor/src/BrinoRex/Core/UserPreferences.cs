namespace BrinoRex.Core;

/// <summary>
/// Synchronous key/value store for user preferences (theme, locale, layout state).
/// </summary>
public interface IUserPreferences
{
    string Get(string key, string defaultValue);
    void Set(string key, string value);
    bool Get(string key, bool defaultValue);
    void Set(string key, bool value);
    double Get(string key, double defaultValue);
    void Set(string key, double value);
    int Get(string key, int defaultValue);
    void Set(string key, int value);

    /// <summary>
    /// Raised when the key space changes as a whole (for example another signed-in user), so
    /// listeners reload every value. Stores without scopes never raise it.
    /// </summary>
    event Action? ScopeChanged
    {
        add { }
        remove { }
    }
}

/// <summary>
/// Asynchronous access to the same preferences, for stores that must read the browser.
/// </summary>
public interface IAsyncUserPreferences
{
    ValueTask<string> GetAsync(string key, string defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, string value, CancellationToken ct = default);
    ValueTask<bool> GetAsync(string key, bool defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, bool value, CancellationToken ct = default);
    ValueTask<double> GetAsync(string key, double defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, double value, CancellationToken ct = default);
    ValueTask<int> GetAsync(string key, int defaultValue, CancellationToken ct = default);
    ValueTask SetAsync(string key, int value, CancellationToken ct = default);
}

/// <summary>
/// Raised with the key after a preference value was written.
/// </summary>
public interface IUserPreferencesChangeNotifier
{
    event Action<string>? PreferenceChanged;
}
