namespace BrinoRex.Blazor.Components;

/// <summary>
/// One action of <see cref="SxFabMenu"/>: a labelled icon button.
/// </summary>
public sealed class SxFabMenuItem
{
    public string Label { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public ButtonAppearance Appearance { get; set; } = ButtonAppearance.Neutral;
    public bool Disabled { get; set; }
}
