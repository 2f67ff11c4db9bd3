/*
 * Renders a footer element that carries the shared id, title, extra attributes and child content.
 * Its class is built from sx-layout-footer plus the caller's Class, and its inline style places an
 * optional background ahead of the caller's Style.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxFooter : SxComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; } = default!;

    [Parameter]
    public string? Background { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "footer");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-layout-footer", Class));
        __builder.AddAttribute(3, "style", GetFooterStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddContent(6, ChildContent);
        __builder.CloseElement();
    }

    private string GetFooterStyle()
    {
        // When Background is null or empty, null is passed in place of the background part, so no
        // "background:" declaration is built from it.
        return CombineStyle(!string.IsNullOrEmpty(Background) ? $"background: {Background}" : null,
            Style);
    }
}
