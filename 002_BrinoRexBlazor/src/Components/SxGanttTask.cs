namespace BrinoRex.Blazor.Components;

using System;
using System.Collections.Generic;

/// <summary>
/// Gantt task / milestone with predecessor links.
/// Supports hierarchical parent-child as well as flat lists.
/// </summary>
public sealed class SxGanttTask
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID without dashes, so tasks created without an id
    /// never share one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public double Progress { get; set; }
    public string? ParentId { get; set; }
    /// <summary>Comma/semicolon/newline separated predecessor ids. Use <see cref="DependencyIds"/> for typed access.</summary>
    public string? DependsOn { get; set; }
    /// <summary>Typed predecessor list.</summary>
    public IReadOnlyList<string>? DependencyIds { get; set; }
    /// <summary>
    /// Baseline dates are optional and stay null when no baseline has been recorded.
    /// </summary>
    public DateTime? BaselineStart { get; set; }
    public DateTime? BaselineEnd { get; set; }
    public bool IsCritical { get; set; }
    public bool Milestone { get; set; }
    public string? Status { get; set; }
}

/// <summary>
/// Proposed new span for a dragged task; the task object is passed as given and not updated here.
/// </summary>
public sealed class SxGanttTaskMoveEventArgs
{
    public SxGanttTaskMoveEventArgs(SxGanttTask task, DateTime newStart, DateTime newEnd)
    {
        Task = task;
        NewStart = newStart;
        NewEnd = newEnd;
    }

    public SxGanttTask Task { get; }
    public DateTime NewStart { get; }
    public DateTime NewEnd { get; }
}
