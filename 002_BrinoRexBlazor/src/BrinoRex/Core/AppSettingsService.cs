namespace BrinoRex.Core;

/// <summary>App-wide switches the global menu changes, kept in the user's preferences.</summary>
public interface IAppSettingsService
{
    /// <summary>Whether the font scale follows the device automatically; picking a size by hand turns it off.</summary>
    bool AutoFontScale { get; set; }
}

/// <inheritdoc />
public sealed class AppSettingsService(IUserPreferences preferences) : IAppSettingsService
{
    public const string AutoFontScaleKey = "app_auto_font_scale";

    public bool AutoFontScale
    {
        get => preferences.Get(AutoFontScaleKey, true);
        set => preferences.Set(AutoFontScaleKey, value);
    }
}
