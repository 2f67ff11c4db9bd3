/*
 * Renders a header element that carries the shared id, title, extra attributes and child content.
 * Its class starts from sx-layout-header, and its inline style combines an optional background
 * with a height. The height defaults to the --sx-layout-header-height CSS variable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxHeader : SxComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; } = default!;

    [Parameter]
    public string? Background { get; set; }

    [Parameter]
    public string Height { get; set; } = "var(--sx-layout-header-height)";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-layout-header"));
        __builder.AddAttribute(3, "style", GetHeaderStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddContent(6, ChildContent);
        __builder.CloseElement();
    }

    private string GetHeaderStyle()
    {
        // The height part is always passed, even when Height is empty, which gives "height: " with
        // no value. The background part is null when Background is null or empty.
        return CombineStyle(!string.IsNullOrEmpty(Background) ? $"background: {Background}" : null,
            $"height: {Height}");
    }
}
