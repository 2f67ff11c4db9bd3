using BrinoRex.Core.Icons;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Colourful-icon setting cascaded to descendant icons (by <see cref="SxIconColorScope"/> and
/// controls such as buttons and selected list rows). Inherit values defer to the next level.
/// </summary>
public readonly record struct SxIconColorfulContext(
    IconColorfulMode Mode = IconColorfulMode.Inherit,
    IconColorfulTone Tone = IconColorfulTone.Inherit)
{
    /// <summary>Icons drawn in the current text colour, e.g. on a selected or filled surface.</summary>
    public static SxIconColorfulContext Monochrome { get; } = new(IconColorfulMode.Inherit, IconColorfulTone.Monochrome);

    /// <summary>Colourful icons with stronger contrast against a tinted surface.</summary>
    public static SxIconColorfulContext Contrast { get; } = new(IconColorfulMode.Inherit, IconColorfulTone.Contrast);
}
