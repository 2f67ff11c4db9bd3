/*
 * Renders one empty div with role "separator" and aria-orientation "horizontal" only for
 * Orientation.Horizontal, and "vertical" for any other value. Its class combines sx-divider, a
 * lowercased orientation modifier such as "sx-divider--vertical", and the caller's Class, followed
 * by the caller's extra attributes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Divider/Separator component
/// </summary>
public class SxDivider : SxComponentBase
{
    [Parameter] public Orientation Orientation { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetClass());
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", "separator");
        __builder.AddAttribute(6, "aria-orientation", Orientation == Orientation.Horizontal ? "horizontal" : "vertical");
        __builder.AddMultipleAttributes(7, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(AdditionalAttributes));
        __builder.AddAttribute(8, "brinorex-blazor");
        __builder.CloseElement();
    }

    private string GetClass()
    {
        return CombineClass(
            "sx-divider",
            "sx-divider--" + Orientation.ToString().ToLower(),
            Class);
    }
}
