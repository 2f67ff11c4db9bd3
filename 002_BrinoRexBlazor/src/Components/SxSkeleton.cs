using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;
/// <summary>
/// Displays a skeleton loading placeholder.
/// </summary>
public class SxSkeleton : SxComponentBase
{
    /// <summary>
    /// Gets or sets the skeleton shape.
    /// </summary>
    [Parameter]
    public SkeletonShape Shape { get; set; }

    /// <summary>
    /// Gets or sets the height.
    /// </summary>
    [Parameter]
    public string? Height { get; set; }

    /// <summary>
    /// Gets or sets the width.
    /// </summary>
    [Parameter]
    public string? Width { get; set; }

    /// <summary>
    /// Gets or sets the URL of an optional placeholder pattern image.
    /// </summary>
    [Parameter]
    public string? Pattern { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the skeleton is animated.
    /// </summary>
    [Parameter]
    public bool Animation { get; set; } = true;

    /// <summary>
    /// Builds the skeleton markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", GetSkeletonStyle());
        builder.AddAttribute(4, "title", Title);
        // The placeholder carries no content, so it is hidden from assistive technology.
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.AddMultipleAttributes(6, AdditionalAttributes);
        builder.AddAttribute(7, "brinorex-blazor");
        // The pattern element is only added when a URL is given; its image comes from the
        // --sx-skeleton-pattern variable.
        if (!string.IsNullOrEmpty(Pattern))
        {
            builder.AddMarkupContent(8, "<div class=\"sx-skeleton-pattern\" brinorex-blazor></div>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Gets the class for the element.
    /// </summary>
    private string GetClass()
    {
        return CombineClass(
            "sx-skeleton",
            $"sx-skeleton--{Shape.ToString().ToLower()}",
            Animation ? "sx-is-animated" : null);
    }

    private string GetSkeletonStyle()
    {
        return CombineStyle(
            !string.IsNullOrEmpty(Width) ? $"--sx-skeleton-width: {Width}" : null,
            !string.IsNullOrEmpty(Height) ? $"--sx-skeleton-height: {Height}" : null,
            !string.IsNullOrEmpty(Pattern) ? $"--sx-skeleton-pattern: url(\"{Pattern}\")" : null);
    }
}
