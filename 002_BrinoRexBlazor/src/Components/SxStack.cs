/*
 * Renders one div whose inline style is a flexbox built from the parameters. Orientation picks row
 * or column and decides which axis each alignment parameter drives. Gap becomes a pixel value. The
 * justify-content and align-items values are corrected where flexbox would not honour the chosen
 * alignment on that axis.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Lays its children out in a row or a column (flexbox) with a gap from the control-size scale.
/// </summary>
public class SxStack : SxComponentBase
{
    [Parameter] public StackOrientation Orientation { get; set; } = StackOrientation.Vertical;
    [Parameter] public ControlSize Gap { get; set; } = ControlSize.None;
    [Parameter] public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Start;
    [Parameter] public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Start;
    [Parameter] public bool Wrap { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// XSmall to XLarge map to 4px through 24px. None, and any value not listed, give no gap ("0").
    /// </summary>
    internal static string GapValue(ControlSize gap) => gap switch
    {
        ControlSize.XSmall => "4px",
        ControlSize.Small => "8px",
        ControlSize.Medium => "12px",
        ControlSize.Large => "16px",
        ControlSize.XLarge => "24px",
        _ => "0"
    };

    /// <summary>
    /// Start and any unlisted value fall to flex-start. The space-* values only work on the main
    /// axis, which CrossAxis accounts for.
    /// </summary>
    private static string Flex(HorizontalAlignment alignment) => alignment switch
    {
        HorizontalAlignment.Center => "center",
        HorizontalAlignment.End => "flex-end",
        HorizontalAlignment.SpaceBetween => "space-between",
        HorizontalAlignment.SpaceAround => "space-around",
        HorizontalAlignment.SpaceEvenly => "space-evenly",
        HorizontalAlignment.Stretch => "stretch",
        _ => "flex-start"
    };

    /// <summary>
    /// Vertical alignment has no space-* values, so it needs no cross-axis correction.
    /// </summary>
    private static string Flex(VerticalAlignment alignment) => alignment switch
    {
        VerticalAlignment.Center => "center",
        VerticalAlignment.End => "flex-end",
        VerticalAlignment.Stretch => "stretch",
        _ => "flex-start"
    };

    // In a row the horizontal alignment spreads items along the main axis; in a column it aligns them across.
    private string MainAxis(bool horizontal) => horizontal ? Flex(HorizontalAlignment) : Flex(VerticalAlignment);

    /// <summary>
    /// align-items has no space-between, space-around or space-evenly. For example, a vertical
    /// stack with HorizontalAlignment.SpaceAround gets align-items:flex-start.
    /// </summary>
    private string CrossAxis(bool horizontal)
    {
        var value = horizontal ? Flex(VerticalAlignment) : Flex(HorizontalAlignment);
        return value.StartsWith("space-") ? "flex-start" : value;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var horizontal = Orientation == StackOrientation.Horizontal;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", CombineClass("sx-stack", horizontal ? "sx-stack--horizontal" : "sx-stack--vertical"));
        // Flexbox does not stretch items along the main axis, so a main-axis Stretch is written as
        // flex-start. For example, a horizontal stack with HorizontalAlignment.Stretch gets
        // justify-content:flex-start, and the same happens to a vertical stack with
        // VerticalAlignment.Stretch.
        builder.AddAttribute(3, "style", CombineStyle(
            "display:flex",
            $"flex-direction:{(horizontal ? "row" : "column")}",
            $"gap:{GapValue(Gap)}",
            $"justify-content:{(MainAxis(horizontal) == "stretch" ? "flex-start" : MainAxis(horizontal))}",
            $"align-items:{CrossAxis(horizontal)}",
            Wrap ? "flex-wrap:wrap" : null));
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }
}
