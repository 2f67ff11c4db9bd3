/*
 * Defines a read-only context for command bar controls and a mutable counter class. The context
 * holds a control size, a button shape and an overflow-surface flag, and it derives its select-bar
 * shape from the button shape. The counter class holds four item counts and two flags that are
 * true when the collapsed-label or overflowed count is above zero.
 */
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

public sealed class SxCommandBarControlContext
{
    /// <summary>
    /// The constructor is internal, so only this assembly can create a context; the overflow flag
    /// defaults to false.
    /// </summary>
    internal SxCommandBarControlContext(
        ControlSize controlSize,
        ButtonShape controlShape,
        bool isOverflowSurface = false)
    {
        ControlSize = controlSize;
        ControlShape = controlShape;
        IsOverflowSurface = isOverflowSurface;
    }

    public ControlSize ControlSize { get; }

    public ButtonShape ControlShape { get; }

    public bool IsOverflowSurface { get; }

    public bool AdaptiveControls => false;

    /// <summary>
    /// Square maps to Square and Circular to Capsule; every other shape falls back to Rounded.
    /// </summary>
    public SelectBarShape SelectBarShape => ControlShape switch
    {
        ButtonShape.Square => SelectBarShape.Square,
        ButtonShape.Circular => SelectBarShape.Capsule,
        _ => SelectBarShape.Rounded
    };
}

public class CommandBarOverflowState
{
    public int AdaptedItemCount { get; set; }

    public int CollapsedLabelCount { get; set; }

    public int OverflowedItemCount { get; set; }

    public int TotalItemCount { get; set; }

    public bool HasCollapsedLabels => CollapsedLabelCount > 0;

    public bool HasOverflowedItems => OverflowedItemCount > 0;
}
