/*
 * Renders its child content in a single div. The Variant parameter decides the modifier class,
 * which carries the text style.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public class SxTypography : SxComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public TypographyVariant Variant { get; set; } = TypographyVariant.Body;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        // Uses the lowercased enum name. For example, TypographyVariant.Body gives the class
        // "sx-typography--body".
        builder.AddAttribute(2, "class", CombineClass("sx-typography", "sx-typography--" + Variant.ToString().ToLower()));
        builder.AddAttribute(3, "style", CombineStyle());
        builder.AddAttribute(4, "title", Title);
        builder.AddMultipleAttributes(5, AdditionalAttributes);
        builder.AddAttribute(6, "brinorex-blazor");
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}
