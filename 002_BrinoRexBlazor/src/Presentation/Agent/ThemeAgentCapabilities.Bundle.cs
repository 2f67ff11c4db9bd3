/*
 * Exposes appearance settings (mode, font scale, density scale and design style) to the agent as
 * readable state and as actions that change them. Every read goes straight to the injected theme
 * state. The set actions forward their argument unchanged. Increase and decrease compute the next
 * font scale from the current one. Density scale is exposed as state only, with no action to
 * change it. The bounds for stepping come from ThemeState's scale constants.
 */
#nullable enable

using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Core;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Capability bundle for theme/appearance state. Wrapped around <see cref="IThemeState"/> —
/// domain "appearance" covers light/dark mode, font scale, density scale and design style.
/// </summary>
[SxAgentObject("Appearance", Name = "appearance", Description = "Global appearance and theme capability bundle.")]
public sealed partial class ThemeAgentCapabilities
{
    /// <summary>
    /// As consts, these copy ThemeState's limits, so stepping clamps to the same bounds that type
    /// declares.
    /// </summary>
    internal const double MinFontScale = ThemeState.MinScale;
    internal const double MaxFontScale = ThemeState.MaxScale;
    internal const double FontScaleStep = 0.1;

    private readonly IThemeState _theme;

    public ThemeAgentCapabilities(IThemeState theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
    }

    [SxAgentState("Current light/dark mode", Domain = "appearance")]
    public ThemeMode Mode => _theme.Mode;

    [SxAgentState("Current UI font scale (1.0 = 100%)", Domain = "appearance")]
    public double FontScale => _theme.FontScale;

    [SxAgentState("Current UI density scale (1.0 = standard)", Domain = "appearance")]
    public double DensityScale => _theme.DensityScale;

    [SxAgentState("Current UI design style", Domain = "appearance")]
    public UIDesignStyle DesignStyle => _theme.DesignStyle;

    [SxAgentAction("Switch the UI light/dark mode", Domain = "appearance", Risk = BrinoRexToolRiskLevel.ReadOnly, SideEffect = BrinoRexAgentSideEffect.UiState)]
    public void SetMode(ThemeMode mode)
    {
        _theme.SetMode(mode);
    }

    [SxAgentAction("Set the UI font scale (absolute value, 1.0 = 100%, range roughly 0.5–2.0)", Domain = "appearance", Risk = BrinoRexToolRiskLevel.ReadOnly, SideEffect = BrinoRexAgentSideEffect.UiState)]
    public void SetFontScale(double scale)
    {
        // Unlike the step actions, the value is passed through without clamping here; the range in
        // the description is not enforced by this method.
        _theme.SetFontScale(scale);
    }

    [SxAgentAction("Increase the UI font by one level", Domain = "appearance", Risk = BrinoRexToolRiskLevel.ReadOnly, SideEffect = BrinoRexAgentSideEffect.UiState)]
    public void IncreaseFontScale()
    {
        // One level is FontScaleStep, 0.1 of scale.
        _theme.SetFontScale(NextFontScale(FontScaleStep));
    }

    [SxAgentAction("Decrease the UI font by one level", Domain = "appearance", Risk = BrinoRexToolRiskLevel.ReadOnly, SideEffect = BrinoRexAgentSideEffect.UiState)]
    public void DecreaseFontScale()
    {
        _theme.SetFontScale(NextFontScale(-FontScaleStep));
    }

    [SxAgentAction("Set the UI design style", Domain = "appearance", Risk = BrinoRexToolRiskLevel.ReadOnly, SideEffect = BrinoRexAgentSideEffect.UiState)]
    public void SetDesignStyle(UIDesignStyle style)
    {
        _theme.SetDesignStyle(style);
    }

    /// <summary>
    /// Adds delta, clamps the sum into the min and max bounds, then rounds to two decimals to drop
    /// floating-point drift. For example, 0.7 + 0.1 is 0.7999999999999999 in double arithmetic and
    /// rounds to 0.8. When the scale is already at a bound, the result stays at that bound.
    /// </summary>
    private double NextFontScale(double delta)
        => Math.Round(Math.Clamp(_theme.FontScale + delta, MinFontScale, MaxFontScale), 2);
}
