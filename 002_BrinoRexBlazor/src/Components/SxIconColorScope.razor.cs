/*
 * Wraps the child content in a cascading value named SxIconColorfulContext when Context is set,
 * and renders the children directly otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

public class SxIconColorScope : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; } = default!;

    [Parameter]
    public SxIconColorfulContext? Context { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Context != null)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.CascadingValue<SxIconColorfulContext>>(0);
            __builder.AddAttribute(1, "Name", "SxIconColorfulContext");
            __builder.AddAttribute(2, "Value", Context.Value);
            // With IsFixed false, descendants that take this value are updated when it changes.
            __builder.AddAttribute(3, "IsFixed", false);
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(5, ChildContent);
            }
            ));
            __builder.CloseComponent();
        }
        else
        {
            // Without a Context, this component adds no cascading value, so descendants only see
            // one supplied from further up.
            __builder.AddContent(6, ChildContent);
        }
    }
}
