/*
 * Defines two read-only scheduler event payloads. A move carries the event plus its new start and
 * end, while a resize carries the event and only a new end; every value is fixed by the
 * constructor.
 */
using System;

namespace BrinoRex.Blazor.Components;

public sealed class SxSchedulerEventMoveEventArgs
{
    public SxSchedulerEventMoveEventArgs(SxSchedulerEvent item, DateTime newStart, DateTime newEnd)
    {
        Item = item;
        NewStart = newStart;
        NewEnd = newEnd;
    }

    public SxSchedulerEvent Item { get; }

    public DateTime NewStart { get; }

    public DateTime NewEnd { get; }
}

public sealed class SxSchedulerEventResizeEventArgs
{
    public SxSchedulerEventResizeEventArgs(SxSchedulerEvent item, DateTime newEnd)
    {
        Item = item;
        NewEnd = newEnd;
    }

    public SxSchedulerEvent Item { get; }

    public DateTime NewEnd { get; }
}
