using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A page-level layout container for the main content area of a page.
/// Applies a padding scale and, optionally, safe-area insets, a width
/// constraint and fill behaviour through modifier classes.
/// </summary>
public class SxPageBox : SxComponentBase
{
    /// <summary>
    /// Optional child content rendered inside the padded box.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Padding scale. <see cref="ControlSize.Medium"/> is the default.
    /// </summary>
    [Parameter]
    public ControlSize PaddingSize { get; set; } = ControlSize.Medium;

    /// <summary>
    /// When true, padding also follows the system safe-area insets. Default true.
    /// </summary>
    [Parameter]
    public bool EnableSafeArea { get; set; } = true;

    /// <summary>
    /// When true, inner content is capped in width and centered horizontally
    /// inside this box.
    /// </summary>
    [Parameter]
    public bool Constrained { get; set; }

    /// <summary>
    /// When true, this box participates in flex parents as flex-grow:1 +
    /// scrollable — for full-height desktop pages with a sticky header.
    /// </summary>
    [Parameter]
    public bool Fill { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", GetClass());
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }

    /// <summary>
    /// PaddingSize becomes a lowercase modifier, e.g. ControlSize.Medium gives
    /// "sx-page-box--pad-medium", so each enum value needs a matching style rule. Safe-area,
    /// constrained and fill each add one class when on; null entries add nothing.
    /// </summary>
    private string GetClass() => CombineClass(
        "sx-page-box",
        $"sx-page-box--pad-{PaddingSize.ToString().ToLower()}",
        EnableSafeArea ? "sx-has-safe-area" : null,
        Constrained ? "sx-is-constrained" : null,
        Fill ? "sx-is-fill" : null
    );
}
