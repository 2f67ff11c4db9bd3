using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Per-item context published by <see cref="SxTimeline"/> via a nested
/// <see cref="CascadingValue{T}"/>, so descendants (typically
/// <see cref="SxTimelineItem"/>) know their orientation, line-split position,
/// and item index without explicit parameter passing.
/// </summary>
public sealed partial class SxTimelineContext
{
    /// <summary>
    /// Instances are immutable; a change to any value needs a new context, and IsCurrent defaults
    /// to false.
    /// </summary>
    public SxTimelineContext(TimelineOrientation orientation, TimelineLinePosition linePosition, int itemIndex, bool isCurrent = false)
    {
        Orientation = orientation;
        LinePosition = linePosition;
        ItemIndex = itemIndex;
        IsCurrent = isCurrent;
    }

    public TimelineOrientation Orientation { get; }
    public TimelineLinePosition LinePosition { get; }
    /// <summary>
    /// ItemIndex is stored exactly as passed and is never range-checked.
    /// </summary>
    public int ItemIndex { get; }
    public bool IsCurrent { get; }
}
