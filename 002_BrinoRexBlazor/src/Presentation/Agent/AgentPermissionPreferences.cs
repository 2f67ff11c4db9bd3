/*
 * Supplies the agent's permission settings either from stored user preferences or from fixed
 * built-in defaults, and converts those settings to and from two preference keys. The
 * preference-backed provider reads the store on every GetSettings call, so values saved through
 * Write are seen on the next read. The default provider is one shared instance that ignores
 * preferences entirely. The sensitive level is stored as enum member text and parsed back
 * case-insensitively.
 */
#nullable enable

using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Standard user-preference bridge for <see cref="BrinoRexAgentPermissionSettings"/>.
/// </summary>
public sealed class UserPreferencesAgentPermissionSettingsProvider : IBrinoRexAgentPermissionSettingsProvider
{
    private readonly IUserPreferences _preferences;

    public UserPreferencesAgentPermissionSettingsProvider(IUserPreferences preferences)
    {
        // Rejecting null here means GetSettings and Read never receive a null store from this
        // provider.
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
    }

    public BrinoRexAgentPermissionSettings GetSettings()
        => AgentPermissionPreferenceKeys.Read(_preferences);
}

public sealed class DefaultAgentPermissionSettingsProvider : IBrinoRexAgentPermissionSettingsProvider
{
    /// <summary>
    /// With a private constructor, Instance is the only way to obtain this provider.
    /// </summary>
    private DefaultAgentPermissionSettingsProvider()
    {
    }

    public static DefaultAgentPermissionSettingsProvider Instance { get; } = new();

    public BrinoRexAgentPermissionSettings GetSettings()
        => BrinoRexAgentPermissionSettings.Default;
}

public static class AgentPermissionPreferenceKeys
{
    /// <summary>
    /// These names are the contract between Read and Write; renaming one leaves values already
    /// saved under the old key unread.
    /// </summary>
    public const string ConfirmWrites = "agent.permission.confirmWrites";
    public const string SensitiveLevel = "agent.permission.sensitiveLevel";

    /// <summary>
    /// Missing keys fall back to the values in BrinoRexAgentPermissionSettings.Default.
    /// </summary>
    public static BrinoRexAgentPermissionSettings Read(IUserPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        var defaultValue = BrinoRexAgentPermissionSettings.Default;
        var confirmWrites = preferences.Get(ConfirmWrites, defaultValue.ConfirmWrites);
        // Stored text that matches no enum member falls back to the default level instead of
        // throwing; case is ignored when matching member names.
        var sensitiveLevel = Enum.TryParse<BrinoRexAgentSensitiveConfirmLevel>(
            preferences.Get(SensitiveLevel, defaultValue.SensitiveLevel.ToString()),
            ignoreCase: true,
            out var parsedSensitiveLevel)
            ? parsedSensitiveLevel
            : defaultValue.SensitiveLevel;

        // A fresh object is built, so each key falls back to its default independently of the
        // other.
        return new BrinoRexAgentPermissionSettings
        {
            ConfirmWrites = confirmWrites,
            SensitiveLevel = sensitiveLevel
        };
    }

    public static void Write(IUserPreferences preferences, BrinoRexAgentPermissionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(settings);

        preferences.Set(ConfirmWrites, settings.ConfirmWrites);
        // ToString gives the member name, which is the form Read parses back.
        preferences.Set(SensitiveLevel, settings.SensitiveLevel.ToString());
    }
}
