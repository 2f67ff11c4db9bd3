/*
 * Renders a div with class sx-icon-stack around its child content. Its inline style appends a font
 * size chosen from Size to the caller's Style.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxIconStack : SxComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; } = default!;

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", CombineClass("sx-icon-stack"));
        __builder.AddAttribute(3, "style", GetStackStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, AdditionalAttributes);
        __builder.AddContent(6, ChildContent);
        __builder.CloseElement();
    }

    private string GetStackStyle()
    {
        // Small maps to 0.875rem and Large to 1.5rem. Medium and any other value map to 1rem.
        var sizeStyle = Size switch
        {
            ControlSize.Small => "0.875rem",
            ControlSize.Large => "1.5rem",
            _ => "1rem"
        };
        // Style is concatenated directly, so a null Style gives "; font-size: 1rem;". Because the
        // font size comes last, it takes effect over any font-size set in Style.
        return Style + "; font-size: " + sizeStyle + ";";
    }
}
