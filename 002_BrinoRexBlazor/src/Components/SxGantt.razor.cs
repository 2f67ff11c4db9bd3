/*
 * Works out a visible date range and evenly spaced tick dates for a schedule chart, then turns
 * each task's dates into CSS custom properties that place its bar as percentages of that range.
 * Row class builders mark selected, critical, milestone, draggable and dependent tasks, with the
 * selection compared against SelectedTaskId. Selecting a task updates SelectedTaskId locally and
 * then raises the binding and click callbacks in that order. MoveTaskAsync finds a task by id and
 * raises OnTaskMove with a new start and end, keeping the original duration when no end is given;
 * it does not change the task itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Schedule Gantt chart.
/// </summary>
public partial class SxGantt : SxComponentBase
{
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>Gantt tasks to render.</summary>
    [Parameter] public IReadOnlyList<SxGanttTask>? Tasks { get; set; }

    /// <summary>Header text shown above the chart.</summary>
    [Parameter] public string? Header { get; set; }

    /// <summary>Optional accessible label for the Gantt grid.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Visible timeline range start.</summary>
    [Parameter] public DateTime? RangeStart { get; set; }

    /// <summary>Visible timeline range end.</summary>
    [Parameter] public DateTime? RangeEnd { get; set; }

    /// <summary>Whether to show the Gantt header.</summary>
    [Parameter] public bool ShowHeader { get; set; } = true;

    /// <summary>Currently selected task identifier.</summary>
    [Parameter] public string? SelectedTaskId { get; set; }

    /// <summary>Notified when the selected task identifier changes.</summary>
    [Parameter] public EventCallback<string?> SelectedTaskIdChanged { get; set; }

    /// <summary>Invoked when a task is clicked.</summary>
    [Parameter] public EventCallback<SxGanttTask> OnTaskClick { get; set; }

    /// <summary>Whether task bars can be dragged.</summary>
    [Parameter] public bool AllowTaskDrag { get; set; }

    /// <summary>Invoked when a task should be moved.</summary>
    [Parameter] public EventCallback<SxGanttTaskMoveEventArgs> OnTaskMove { get; set; }

    /// <summary>
    /// A null Tasks is treated as an empty list, so range, tick and lookup code never has to check
    /// for null.
    /// </summary>
    private IReadOnlyList<SxGanttTask> EffectiveTasks => Tasks ?? [];
    /// <summary>
    /// The localized "Gantt.Title" text is used only when no Header is supplied, and the accessible
    /// label in turn falls back to whichever title results.
    /// </summary>
    private string EffectiveTitle => Header ?? L["Gantt.Title"];
    private string EffectiveAriaLabel => AriaLabel ?? EffectiveTitle;

    private string GetRootClass()
    {
        return CombineClass("sx-gantt", IsDisabled ? "sx-is-disabled" : null);
    }

    private (DateTime Start, DateTime End) GetRange(IReadOnlyList<SxGanttTask> tasks)
    {
        // An explicit RangeStart is used as given, while the fallback takes the date part of the
        // earliest task start; with no tasks it is today.
        var start = RangeStart
            ?? (tasks.Count > 0 ? tasks.Min(task => task.Start.Date) : DateTime.Today);
        // With no tasks and no RangeEnd, the range is seven days from the start.
        var end = RangeEnd
            ?? (tasks.Count > 0 ? tasks.Max(task => task.End.Date) : start.AddDays(7));
        // An end on or before the start, such as an explicit RangeEnd earlier than RangeStart, is
        // pushed to one day after the start so every later division has a positive span.
        if (end <= start)
        {
            end = start.AddDays(1);
        }
        return (start, end);
    }

    private IEnumerable<DateTime> GetTicks(DateTime start, DateTime end)
    {
        // Whole days only; for a 12-day range, step = ceil(12 / 5) = 3, giving ticks on days 0, 3,
        // 6, 9 and 12, so about five or six labels appear whatever the range length.
        var dayCount = Math.Max(1, (end - start).Days);
        var step = Math.Max(1, (int)Math.Ceiling(dayCount / 5d));
        for (var day = start.Date; day <= end.Date; day = day.AddDays(step))
        {
            yield return day;
        }
    }

    private async Task SelectTask(SxGanttTask task)
    {
        // A disabled chart ignores clicks and raises no callbacks.
        if (IsDisabled)
        {
            return;
        }

        // The local value is set before the callbacks so the highlight shows even when the parent
        // does not bind SelectedTaskId.
        SelectedTaskId = task.Id;
        await SelectedTaskIdChanged.InvokeAsync(task.Id);
        await OnTaskClick.InvokeAsync(task);
    }

    private string GetTaskRowClass(SxGanttTask task)
        => string.Join(
            " ",
            new[]
            {
                "sx-gantt__task-row",
                task.Id == SelectedTaskId ? "sx-is-selected" : null,
                task.IsCritical ? "sx-is-critical" : null,
                task.Milestone ? "sx-is-milestone" : null,
                HasDependencies(task) ? "sx-has-dependencies" : null,
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private string GetBarRowClass(SxGanttTask task)
        => string.Join(
            " ",
            new[]
            {
                "sx-gantt__bar-row",
                task.Id == SelectedTaskId ? "sx-is-selected" : null,
                task.IsCritical ? "sx-is-critical" : null,
                task.Milestone ? "sx-is-milestone" : null,
                AllowTaskDrag ? "sx-gantt__bar-row--draggable" : null,
                HasDependencies(task) ? "sx-has-dependencies" : null,
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static string GetTaskTimelineStyle(SxGanttTask task, DateTime start, DateTime end)
    {
        // Progress outside 0–100 is clamped, so a value of 150 renders as a full bar.
        var progress = Math.Clamp(task.Progress, 0d, 100d);
        var parts = new List<string>
        {
            BuildRangeStyle("--sx-gantt-bar", task.Start, task.End, start, end),
            $"--sx-gantt-bar-progress:{progress.ToString("0.###", CultureInfo.InvariantCulture)}%;",
        };

        // A baseline is emitted only when both of its dates are set; one date alone produces no
        // baseline properties.
        if (task.BaselineStart is not null && task.BaselineEnd is not null)
        {
            parts.Add(BuildRangeStyle("--sx-gantt-baseline", task.BaselineStart.Value, task.BaselineEnd.Value, start, end));
        }

        // The invariant culture used for the numbers keeps '.' as the decimal separator in the CSS
        // whatever the current culture is.
        return string.Concat(parts);
    }

    private static string BuildRangeStyle(
        string prefix,
        DateTime itemStart,
        DateTime itemEnd,
        DateTime rangeStart,
        DateTime rangeEnd)
    {
        const double minimumBarWidthPercent = 1d;
        // Day counts are inclusive: 1–10 January gives 9 + 1 = 10 days, and the span is never
        // below one day.
        var rangeDays = Math.Max(minimumBarWidthPercent, (rangeEnd.Date - rangeStart.Date).TotalDays + 1);
        // A task on 3–4 January in that range gives offset 2 / 10 × 100 = 20% and size (1 + 1) /
        // 10 × 100 = 20%; offsets before or after the range are clamped to 0 or 100.
        var offsetPercent = Math.Clamp((itemStart.Date - rangeStart.Date).TotalDays / rangeDays * 100, 0, 100);
        // The floor of 1 keeps Math.Clamp's maximum from falling below its minimum of 1, which
        // would make it throw; the cap keeps a bar from running past the right edge.
        var maxWidthPercent = Math.Max(1, 100 - offsetPercent);
        var durationPercent = Math.Clamp(
            ((itemEnd.Date - itemStart.Date).TotalDays + 1) / rangeDays * 100,
            minimumBarWidthPercent,
            maxWidthPercent);

        return $"{prefix}-start:{offsetPercent.ToString("0.###", CultureInfo.InvariantCulture)}%;{prefix}-size:{durationPercent.ToString("0.###", CultureInfo.InvariantCulture)}%;";
    }

    /// <summary>Moves a task to a new start date while preserving its duration.</summary>
    public Task MoveTaskAsync(string taskId, DateTime newStart, DateTime? newEnd = null)
    {
        var task = RequireTask(taskId);
        // Duration is taken from the full timestamps, so the time of day carries over: 1 Jan
        // 09:00–3 Jan 17:00 moved to 5 Jan 09:00 ends 7 Jan 17:00.
        var duration = task.End - task.Start;
        return OnTaskMove.InvokeAsync(new SxGanttTaskMoveEventArgs(task, newStart, newEnd ?? newStart.Add(duration)));
    }

    private void HandleTaskDragStart(SxGanttTask task)
    {
        if (!AllowTaskDrag)
        {
            return;
        }
    }

    private SxGanttTask RequireTask(string taskId)
        => EffectiveTasks.FirstOrDefault(task => string.Equals(task.Id, taskId, StringComparison.Ordinal))
            ?? throw new ArgumentException($"Gantt task '{taskId}' was not found.", nameof(taskId));

    private static bool HasDependencies(SxGanttTask task)
        => !string.IsNullOrWhiteSpace(task.DependsOn) || task.DependencyIds is { Count: > 0 };
}
