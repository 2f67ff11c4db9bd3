namespace BrinoRex.Blazor.Components;

/// <summary>
/// One slide of <see cref="SxCarousel"/>: an image or icon with a title and an optional description.
/// </summary>
public sealed class SxCarouselItem
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ImageUrl { get; set; }
    public string? Icon { get; set; }
}
