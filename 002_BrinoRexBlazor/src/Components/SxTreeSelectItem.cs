namespace BrinoRex.Blazor.Components;

/// <summary>
/// One node of an <see cref="SxTreeSelect"/>; Expanded gives its initial expansion state.
/// </summary>
public sealed class SxTreeSelectItem
{
    public string Id { get; set; } = "";

    public string Text { get; set; } = "";

    public string? Icon { get; set; }

    public bool Disabled { get; set; }

    public bool Expanded { get; set; }

    public IReadOnlyList<SxTreeSelectItem> Children { get; set; } = [];
}
