namespace BrinoRex.Blazor.Components;

/// <summary>
/// One entry of <see cref="SxToc"/>; without an Href it links to "#" + Id.
/// </summary>
public sealed class SxTocItem
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? Href { get; set; }
    public IReadOnlyList<SxTocItem> Children { get; set; } = Array.Empty<SxTocItem>();
}
