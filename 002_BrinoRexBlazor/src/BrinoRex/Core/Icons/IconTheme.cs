using BrinoRex.Core;

namespace BrinoRex.Core.Icons;

/// <summary>Whether icons get a stable per-name hue; Inherit defers to the enclosing scope.</summary>
public enum IconColorfulMode
{
    Inherit,
    Enabled,
    Disabled,
    /// <summary>Same as <see cref="Enabled"/>.</summary>
    Always = Enabled,
}

/// <summary>
/// The user's icon preferences: default icon set, default style and colourful icons.
/// </summary>
public interface IIconThemeState
{
    /// <summary>Default provider for icons that name none ("fontawesome", "bootstrap", "lucide").</summary>
    string ProviderId { get; }
    /// <summary>Default style for icons that ask for none (Font Awesome style id), or null.</summary>
    string? StyleId { get; }
    IconColorfulMode ColorfulMode { get; }
    event Action? Changed;
    /// <summary>Re-reads the saved preferences and tells listeners.</summary>
    Task ReloadAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Icon theme kept in <see cref="IUserPreferences"/> under the <c>icon_theme_*</c> keys.
/// </summary>
public sealed class IconThemeState : IIconThemeState
{
    public const string ProviderKey = "icon_theme_provider";
    public const string StyleKey = "icon_theme_style";
    public const string ColorfulKey = "icon_theme_colorful";
    public const string DefaultProviderId = "fontawesome";

    private readonly IUserPreferences? _prefs;

    public IconThemeState(IUserPreferences? preferences = null)
    {
        _prefs = preferences;
        Load();
    }

    public string ProviderId { get; private set; } = DefaultProviderId;
    public string? StyleId { get; private set; }
    public IconColorfulMode ColorfulMode { get; private set; } = IconColorfulMode.Disabled;

    public event Action? Changed;

    public Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Load();
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    private void Load()
    {
        if (_prefs is null) return;
        var provider = _prefs.Get(ProviderKey, DefaultProviderId);
        ProviderId = string.IsNullOrWhiteSpace(provider) ? DefaultProviderId : provider.Trim().ToLowerInvariant();
        var style = _prefs.Get(StyleKey, "");
        StyleId = string.IsNullOrWhiteSpace(style) ? null : style.Trim().ToLowerInvariant();
        ColorfulMode = _prefs.Get(ColorfulKey, false) ? IconColorfulMode.Enabled : IconColorfulMode.Disabled;
    }
}
