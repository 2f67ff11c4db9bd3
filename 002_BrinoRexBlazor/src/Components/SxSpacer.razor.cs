using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A component that creates empty spacing.
/// </summary>
public class SxSpacer : SxComponentBase
{
    /// <summary>
    /// The size of the spacer.
    /// </summary>
    [Parameter] public string? Size { get; set; }

    /// <summary>
    /// Whether the spacer should grow to fill available space.
    /// Default is true.
    /// </summary>
    [Parameter] public bool Fluid { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-spacer"));
        __builder.AddAttribute(3, "style", GetSpacerStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.CloseElement();
    }

    /// <summary>
    /// A Size sets width, height and basis together, so the spacer works in either flex direction;
    /// Fluid adds grow on top of that basis.
    /// </summary>
    private string GetSpacerStyle()
    {
        return CombineStyle(
            Fluid ? "flex-grow: 1;" : null!,
            !string.IsNullOrEmpty(Size) ? $"width: {Size}; height: {Size}; flex-basis: {Size};" : null!
        );
    }
}
