/*
 * Defines the option enums for a timeline's layout, alignment, sizing, text overflow and point
 * styling. None has explicit values, so each type defaults to its first member, for example
 * Vertical orientation, Single flow, Auto alignment, Default style, Small size and Outlined
 * variant.
 */
using System;

namespace BrinoRex.Blazor.Models
{
    public enum TimelineOrientation
    {
        Vertical,

        Horizontal,
    }

    public enum TimelineLinePosition { Start, End, Alternate }

    public enum TimelineFlowMode { Single, Wrap, Auto }

    public enum TimelinePointAlignment
    {
        Auto,
        Distributed,
        Start,
        Center,
        End,
    }

    public enum TimelineItemSizing { Fixed, Content, Equal }

    public enum TimelineCompletionAlignment { Start, Center, End }

    public enum TimelineTextOverflow { Ellipsis, Scroll, Wrap }

    public enum TimelinePointStyle { Default, Primary, Success, Warning, Danger, Info, Pill }

    public enum TimelinePointSize { Small, Medium, Large, }

    public enum TimelinePointVariant
    {
        Outlined,

        Filled,
    }
}
