namespace BrinoRex.Blazor.Components;

/// <summary>
/// One entry of an <see cref="SxPickList"/>. Value identifies the entry in both lists.
/// </summary>
public sealed class SxPickListItem
{
    public string Value { get; set; } = "";

    public string Label { get; set; } = "";

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public bool Disabled { get; set; }
}
