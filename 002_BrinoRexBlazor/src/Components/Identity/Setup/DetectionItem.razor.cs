/*
 * Renders one status row: the label in a fixed 150px column, then the status text in the colour
 * given. The caller supplies both the text and the colour as a tuple, so the row only lays them
 * out.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components.Identity.Setup;

public class DetectionItem : ComponentBase
{
    [Parameter]
    public string Label { get; set; } = "";

    /// <summary>
    /// The colour is concatenated straight into an inline style, so it must be a complete CSS value
    /// such as a var(...) reference. The default tuple has both parts null, which renders an empty
    /// status.
    /// </summary>
    [Parameter]
    public (string Text, string Color) Status { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<SxTypography>(5);
            row.AddComponentParameter(6, "Style", "width: 150px;");
            row.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, Label)));
            row.CloseComponent();

            row.AddContent(9, " ");

            row.OpenComponent<SxTypography>(10);
            row.AddComponentParameter(11, "Style", "color: " + Status.Color + ";");
            row.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Status.Text)));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
