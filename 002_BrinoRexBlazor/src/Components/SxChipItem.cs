namespace BrinoRex.Blazor.Components;

/// <summary>
/// One chip of an SxChipList. Selected is flipped in place by the list when the chip is clicked.
/// </summary>
public sealed class SxChipItem
{
    public SxChipItem()
    {
    }

    public SxChipItem(string label, string? icon = null)
    {
        Label = label;
        Icon = icon;
    }

    public string Label { get; set; } = string.Empty;

    public string? Icon { get; set; }

    public bool Selected { get; set; }

    public bool Disabled { get; set; }

    /// <summary>
    /// The remove button shows only when both this and the list's Removable are true.
    /// </summary>
    public bool Removable { get; set; } = true;
}
