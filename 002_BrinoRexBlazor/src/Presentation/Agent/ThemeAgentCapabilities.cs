using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Capabilities;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Presentation.Agent;

[AgentCapabilityProvider]
public sealed partial class ThemeAgentCapabilities
{
    [AgentCapabilityAction("set-mode", Description = "Switch the UI light/dark mode", Category = "appearance")]
    [AgentCapabilityArgument("mode", Description = "The target theme mode", Name = "mode", Enum = ["Light", "Dark", "System", "Custom"], Required = true)]
    public void SetMode(ThemeMode mode) => Settings[Contracts.IThemeManager.StoragePrefix + nameof(Mode)] = mode.ToString();

    /// <summary>
    /// The value is stored with the invariant culture, so 1.5 is always written as "1.5" and never
    /// as "1,5". FontScale parses it back with the same culture. No clamping happens here, so any
    /// double, including zero or a negative, is stored as given.
    /// </summary>
    [AgentCapabilityAction("set-font-scale", Description = "Set the UI font scale (absolute value, 1.0 = 100%, range roughly 0.5–2.0)", Category = "appearance")]
    [AgentCapabilityArgument("scale", Description = "Absolute font scale (number)", Name = "scale", Type = "number", Required = true)]
    public void SetFontScale(double scale) => Settings[Contracts.IThemeManager.StoragePrefix + nameof(FontScale)] = scale.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Each step multiplies by 1.1, so 1.0 becomes 1.1 and then 1.21. Nothing stops the value from
    /// growing without bound.
    /// </summary>
    [AgentCapabilityAction("increase-font-scale", Description = "Increase the UI font by one level", Category = "appearance")]
    public void IncreaseFontScale() => SetFontScale(FontScale * 1.1);

    /// <summary>
    /// Dividing by 1.1 reverses one increase, so 1.21 becomes 1.1. Repeated steps approach zero but
    /// never reach it.
    /// </summary>
    [AgentCapabilityAction("decrease-font-scale", Description = "Decrease the UI font by one level", Category = "appearance")]
    public void DecreaseFontScale() => SetFontScale(FontScale / 1.1);

    [AgentCapabilityAction("set-design-style", Description = "Set the UI design style", Category = "appearance")]
    [AgentCapabilityArgument("style", Description = "The target design style", Name = "style", Enum = ["Cupertino", "Fluent", "Classic", "Futuristic"], Required = true)]
    public void SetDesignStyle(UIDesignStyle style) => Settings[Contracts.IThemeManager.StoragePrefix + nameof(DesignStyle)] = style.ToString();

    /// <summary>
    /// A missing key or an unrecognised string falls back to System. The names matched here must
    /// stay equal to the strings that SetMode writes through ToString.
    /// </summary>
    [AgentCapabilityState("mode", Description = "Current light/dark mode", Category = "appearance")]
    public ThemeMode Mode => Settings.GetValueOrDefault(Contracts.IThemeManager.StoragePrefix + nameof(Mode)) switch
    {
        "Light" => ThemeMode.Light,
        "Dark" => ThemeMode.Dark,
        "System" => ThemeMode.System,
        "Custom" => ThemeMode.Custom,
        _ => ThemeMode.System
    };

    /// <summary>
    /// A missing or unparsable value reads as 1.0, so increase and decrease start from 100%.
    /// </summary>
    [AgentCapabilityState("font-scale", Description = "Current UI font scale (1.0 = 100%)", Category = "appearance")]
    public double FontScale => double.TryParse(
        Settings.GetValueOrDefault(Contracts.IThemeManager.StoragePrefix + nameof(FontScale)),
        System.Globalization.CultureInfo.InvariantCulture,
        out var v) ? v : 1.0;

    /// <summary>
    /// This value is read only here. No action in this class writes it.
    /// </summary>
    [AgentCapabilityState("density-scale", Description = "Current UI density scale (1.0 = standard)", Category = "appearance")]
    public double DensityScale => double.TryParse(
        Settings.GetValueOrDefault(Contracts.IThemeManager.StoragePrefix + nameof(DensityScale)),
        System.Globalization.CultureInfo.InvariantCulture,
        out var v) ? v : 1.0;

    /// <summary>
    /// A missing key or an unknown value falls back to Cupertino.
    /// </summary>
    [AgentCapabilityState("design-style", Description = "Current UI design style", Category = "appearance")]
    public UIDesignStyle DesignStyle => Settings.GetValueOrDefault(Contracts.IThemeManager.StoragePrefix + nameof(DesignStyle)) switch
    {
        "Cupertino" => UIDesignStyle.Cupertino,
        "Fluent" => UIDesignStyle.Fluent,
        "Classic" => UIDesignStyle.Classic,
        "Futuristic" => UIDesignStyle.Futuristic,
        _ => UIDesignStyle.Cupertino
    };
}
