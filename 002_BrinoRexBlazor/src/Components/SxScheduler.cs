/*
 * Renders an interactive calendar whose day, work-week, week, month or agenda layout is chosen by
 * View. Each render computes the visible dates once from CurrentDate and View, then draws a
 * toolbar and one body layout from those dates and the event list. The navigation buttons and the
 * view selector change CurrentDate or View locally and then raise the matching change callback so
 * a bound parent can follow. Dragging an event records its id in a private field, and dropping it
 * on a day turns that id into a move request sent to OnEventMove. The component never edits events
 * itself: moves and resizes are only reported to the host.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Scheduler/calendar surface with day, work-week, week, month, and agenda views.
/// </summary>
public class SxScheduler : SxComponentBase
{
    /// <summary>
    /// Id of the event whose drag started, set by HandleEventDragStart and read and cleared by
    /// HandleEventDropAsync; it is the only state linking the two browser events.
    /// </summary>
    private string? _draggedEventId;

    /// <summary>
    /// Gets the events.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxSchedulerEvent>? Events { get; set; }

    /// <summary>
    /// Gets or sets the current date.
    /// </summary>
    [Parameter]
    public DateTime CurrentDate { get; set; } = DateTime.Today;

    /// <summary>
    /// Gets or sets the current view.
    /// </summary>
    [Parameter]
    public SxSchedulerView View { get; set; } = SxSchedulerView.Week;

    /// <summary>
    /// Gets the available views.
    /// </summary>
    [Parameter]
    public IReadOnlyList<SxSchedulerView> Views { get; set; } = [SxSchedulerView.Day, SxSchedulerView.Week, SxSchedulerView.Month, SxSchedulerView.Agenda];

    /// <summary>
    /// Gets the maximum number of events rendered per month cell.
    /// </summary>
    [Parameter]
    public int MaxEventsPerCell { get; set; } = 3;

    /// <summary>
    /// Occurs when the current date changes.
    /// </summary>
    [Parameter]
    public EventCallback<DateTime> CurrentDateChanged { get; set; }

    /// <summary>
    /// Occurs when the view changes.
    /// </summary>
    [Parameter]
    public EventCallback<SxSchedulerView> ViewChanged { get; set; }

    /// <summary>
    /// Gets the event template.
    /// </summary>
    [Parameter]
    public RenderFragment<SxSchedulerEvent>? EventTemplate { get; set; }

    /// <summary>
    /// Occurs when an event is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<SxSchedulerEvent> OnEventClick { get; set; }

    /// <summary>
    /// Gets a value indicating whether event dragging is available.
    /// </summary>
    [Parameter]
    public bool AllowEventDrag { get; set; }

    /// <summary>
    /// Gets a value indicating whether event resize operations are available.
    /// </summary>
    [Parameter]
    public bool AllowEventResize { get; set; }

    /// <summary>
    /// Occurs when an event is moved through drag and drop.
    /// </summary>
    [Parameter]
    public EventCallback<SxSchedulerEventMoveEventArgs> OnEventMove { get; set; }

    /// <summary>
    /// Occurs when an event is resized.
    /// </summary>
    [Parameter]
    public EventCallback<SxSchedulerEventResizeEventArgs> OnEventResize { get; set; }

    /// <summary>
    /// Gets the accessible label.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Supplies every visible and accessible text through keys such as Scheduler.Previous and
    /// Scheduler.View.{name}.
    /// </summary>
    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    /// <summary>
    /// A null Events parameter is treated as an empty list, so the LINQ filters, grouping and
    /// lookups below never see null.
    /// </summary>
    private IReadOnlyList<SxSchedulerEvent> EffectiveEvents => Events ?? Array.Empty<SxSchedulerEvent>();

    private string EffectiveAriaLabel => AriaLabel ?? L["Scheduler.Title"];

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The visible dates are built once into an array so that the range title and the body
        // loops all use the same sequence within a render.
        DateTime[] days = GetViewDays().ToArray();
        IReadOnlyList<SxSchedulerEvent> events = EffectiveEvents;

        // Sequence numbers are fixed constants per code position; Blazor diffs by them, so a
        // number inside a loop repeats on every pass, and numbers must not be renumbered or shared
        // across positions.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", GetRootClass());
        __builder.AddAttribute(3, "style", CombineStyle());
        __builder.AddAttribute(4, "title", Title);
        __builder.AddAttribute(5, "role", "application");
        __builder.AddAttribute(6, "aria-label", EffectiveAriaLabel);
        __builder.AddMultipleAttributes(7, AdditionalAttributes);
        __builder.AddAttribute(8, "brinorex-blazor");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "sx-scheduler__toolbar");
        __builder.AddAttribute(11, "brinorex-blazor");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "sx-scheduler__nav");
        __builder.AddAttribute(14, "brinorex-blazor");
        __builder.OpenComponent<SxButton>(15);
        __builder.AddComponentParameter(16, "IconStart", "chevron-left");
        __builder.AddComponentParameter(17, "Shape", ButtonShape.Circular);
        __builder.AddComponentParameter(18, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(19, "AriaLabel", L["Scheduler.Previous"]);
        __builder.AddComponentParameter(20, "Disabled", IsDisabled);
        // GoPrevious moves CurrentDate back by one view step and then notifies the parent.
        __builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoPrevious));
        __builder.CloseComponent();
        __builder.AddMarkupContent(22, "\n            ");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "sx-scheduler__range");
        __builder.AddAttribute(25, "brinorex-blazor");
        // Shows a culture-formatted label for the dates computed above, such as the month name or
        // a start-to-end span.
        __builder.AddContent(26, GetRangeTitle(days));
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n            ");

        __builder.OpenComponent<SxButton>(28);
        __builder.AddComponentParameter(29, "IconStart", "chevron-right");
        __builder.AddComponentParameter(30, "Shape", ButtonShape.Circular);
        __builder.AddComponentParameter(31, "Appearance", ButtonAppearance.Stealth);
        __builder.AddComponentParameter(32, "AriaLabel", L["Scheduler.Next"]);
        __builder.AddComponentParameter(33, "Disabled", IsDisabled);
        __builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoNext));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n        ");

        __builder.OpenComponent<SxSelectBar<SxSchedulerView>>(36);
        __builder.AddComponentParameter(37, "Value", View);
        // Selecting the current view again is ignored inside SetView, so ViewChanged fires only on
        // a real change.
        __builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<SxSchedulerView>(this, SetView));
        __builder.AddComponentParameter(39, "AriaLabel", L["Scheduler.Views"]);
        __builder.AddComponentParameter(40, "Size", ControlSize.XSmall);
        __builder.AddComponentParameter(41, "Shape", SelectBarShape.Capsule);
        __builder.AddComponentParameter(42, "LabelDisplay", SelectBarLabelDisplay.Visible);
        __builder.AddComponentParameter(43, "Adaptive", true);
        __builder.AddComponentParameter(44, "AnimatedSelection", true);
        __builder.AddComponentParameter(45, "AllowTextAbbreviation", false);
        __builder.AddComponentParameter(46, "Disabled", IsDisabled);
        __builder.AddComponentParameter(47, "Class", "sx-scheduler__views");
        __builder.AddAttribute(48, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // One selector item is created per entry in Views, in list order; the default list
            // leaves out WorkWeek, so that layout is reachable only when the host supplies it.
            foreach (SxSchedulerView view in Views)
            {
                __builder2.OpenComponent<SxSelectBarItem<SxSchedulerView>>(49);
                __builder2.AddComponentParameter(50, "Value", view);
                __builder2.AddComponentParameter(51, "Label", L[$"Scheduler.View.{view}"]);
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
        __builder.CloseElement();

        // The month layout has one cell per calendar day from the 1st to the last day, with no
        // padding days from neighbouring months.
        if (View == SxSchedulerView.Month)
        {
            __builder.OpenElement(52, "div");
            __builder.AddAttribute(53, "class", "sx-scheduler__month");
            __builder.AddAttribute(54, "role", "grid");
            __builder.AddAttribute(55, "brinorex-blazor");
            foreach (DateTime day in days)
            {
                __builder.OpenElement(56, "div");
                __builder.AddAttribute(57, "class", GetDayClass(day));
                __builder.AddAttribute(58, "role", "gridcell");
                // The handler does nothing; the next line prevents the browser default when
                // dragging is allowed, and HTML drag and drop fires drop on an element only when
                // its dragover default was prevented.
                __builder.AddAttribute(59, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => HandleSchedulerDragOver(e)));
                __builder.AddEventPreventDefaultAttribute(60, "ondragover", AllowEventDrag);
                // Each lambda captures its own loop day, so a drop reports the date of the cell it
                // landed on.
                __builder.AddAttribute(61, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => HandleEventDropAsync(day)));
                __builder.AddAttribute(62, "brinorex-blazor");
                __builder.OpenElement(63, "div");
                __builder.AddAttribute(64, "class", "sx-scheduler__day-header");
                __builder.AddAttribute(65, "brinorex-blazor");
                __builder.AddContent(66, day.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\n                    ");
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "sx-scheduler__day-events");
                __builder.AddAttribute(70, "brinorex-blazor");
                // An event shows on every date from its start date through its end date inclusive,
                // so a three-day event fills three cells; Take keeps the first MaxEventsPerCell in
                // Events order, without sorting.
                foreach (SxSchedulerEvent item in events
                             .Where(item => item.Start.Date <= day.Date && item.End.Date >= day.Date)
                             .Take(MaxEventsPerCell))
                {
                    __builder.AddContent(71, RenderEvent(item, compact: true));
                }

                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        else if (View == SxSchedulerView.Agenda)
        {
            // The agenda lists all events in date order, regardless of CurrentDate or of the dates
            // computed for the title.
            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "sx-scheduler__agenda");
            __builder.AddAttribute(74, "role", "list");
            __builder.AddAttribute(75, "brinorex-blazor");
            // Sorting before grouping matters: GroupBy keeps groups in the order of their first
            // element, so date headers come out ascending and events within a date stay in start
            // order.
            foreach (IGrouping<DateTime, SxSchedulerEvent> group in events.OrderBy(item => item.Start).GroupBy(item => item.Start.Date))
            {
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "class", "sx-scheduler__agenda-date");
                __builder.AddAttribute(78, "brinorex-blazor");
                __builder.AddContent(79, group.Key.ToString("D", System.Globalization.CultureInfo.CurrentCulture));
                __builder.CloseElement();
                foreach (SxSchedulerEvent item in group)
                {
                    __builder.AddContent(80, RenderEvent(item, compact: false));
                }
            }

            __builder.CloseElement();
        }
        else
        {
            // Day, WorkWeek, Week and any other non-month, non-agenda view share this column
            // layout, with one column per visible date.
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "sx-scheduler__columns");
            __builder.AddAttribute(83, "role", "grid");
            // Passes the column count to the stylesheet as a custom property, e.g. 5 for a work
            // week.
            __builder.AddAttribute(84, "style", GetColumnsStyle(days.Length));
            __builder.AddAttribute(85, "brinorex-blazor");
            foreach (DateTime day in days)
            {
                __builder.OpenElement(86, "section");
                __builder.AddAttribute(87, "class", "sx-scheduler__column");
                __builder.AddAttribute(88, "aria-label", day.ToString("D", System.Globalization.CultureInfo.CurrentCulture));
                __builder.AddAttribute(89, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => HandleSchedulerDragOver(e)));
                __builder.AddEventPreventDefaultAttribute(90, "ondragover", AllowEventDrag);
                __builder.AddAttribute(91, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => HandleEventDropAsync(day)));
                __builder.AddAttribute(92, "brinorex-blazor");
                __builder.OpenElement(93, "header");
                __builder.AddAttribute(94, "class", "sx-scheduler__column-header");
                __builder.AddAttribute(95, "brinorex-blazor");
                __builder.AddContent(96, day.ToString("ddd d", System.Globalization.CultureInfo.CurrentCulture));
                __builder.CloseElement();
                __builder.AddMarkupContent(97, "\n                    ");
                __builder.OpenElement(98, "div");
                __builder.AddAttribute(99, "class", "sx-scheduler__column-events");
                __builder.AddAttribute(100, "brinorex-blazor");
                // Unlike month cells, columns show every overlapping event with no limit, sorted
                // by start time.
                foreach (SxSchedulerEvent item in events
                             .Where(item => item.Start.Date <= day.Date && item.End.Date >= day.Date)
                             .OrderBy(item => item.Start))
                {
                    __builder.AddContent(101, RenderEvent(item, compact: false));
                }

                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Adds a modifier named after the view in lower case, e.g. sx-scheduler--workweek, plus a
    /// disabled marker when the component is disabled.
    /// </summary>
    private string GetRootClass()
    {
        return CombineClass(
            "sx-scheduler",
            "sx-scheduler--" + View.ToString().ToLowerInvariant(),
            IsDisabled ? "sx-is-disabled" : null);
    }

    /// <summary>
    /// Month view steps by calendar month, and AddMonths clamps the day, so January 31 becomes the
    /// last day of February; other views step by GetStepDays.
    /// </summary>
    private async Task GoPrevious()
    {
        CurrentDate = View == SxSchedulerView.Month
            ? CurrentDate.AddMonths(-1)
            : CurrentDate.AddDays(-GetStepDays());

        await CurrentDateChanged.InvokeAsync(CurrentDate);
    }

    /// <summary>
    /// Mirror of GoPrevious: CurrentDate is updated before the callback so the parent receives the
    /// new value.
    /// </summary>
    private async Task GoNext()
    {
        CurrentDate = View == SxSchedulerView.Month
            ? CurrentDate.AddMonths(1)
            : CurrentDate.AddDays(GetStepDays());

        await CurrentDateChanged.InvokeAsync(CurrentDate);
    }

    /// <summary>
    /// Day moves by 1, WorkWeek by 5, and Week, Agenda and any other value by 7 days.
    /// </summary>
    private int GetStepDays()
    {
        return View switch
        {
            SxSchedulerView.Day => 1,
            SxSchedulerView.WorkWeek => 5,
            _ => 7,
        };
    }

    /// <summary>
    /// Assigns View locally before notifying, so the component switches layout even when no parent
    /// binds ViewChanged.
    /// </summary>
    private async Task SetView(SxSchedulerView view)
    {
        if (View == view)
        {
            return;
        }

        View = view;
        await ViewChanged.InvokeAsync(View);
    }

    /// <summary>
    /// Yields the dates to draw: only CurrentDate for Day; the 1st through the last of the month
    /// for Month; otherwise a run starting at the culture's first day of the week, 5 days for
    /// WorkWeek, 14 for Agenda and 7 otherwise.
    /// </summary>
    private IEnumerable<DateTime> GetViewDays()
    {
        if (View == SxSchedulerView.Day)
        {
            yield return CurrentDate.Date;
            yield break;
        }

        DateTime first = View == SxSchedulerView.Month
            ? new DateTime(CurrentDate.Year, CurrentDate.Month, 1)
            : StartOfWeek(CurrentDate.Date);

        // For February 2024, DaysInMonth gives 29, so the month grid has 29 cells starting on
        // February 1.
        int days = View switch
        {
            SxSchedulerView.WorkWeek => 5,
            SxSchedulerView.Month => DateTime.DaysInMonth(CurrentDate.Year, CurrentDate.Month),
            SxSchedulerView.Agenda => 14,
            _ => 7,
        };

        for (int i = 0; i < days; i++)
        {
            yield return first.AddDays(i);
        }
    }

    /// <summary>
    /// Steps back to the most recent first day of the week in the current culture, possibly the
    /// same date.
    /// </summary>
    private static DateTime StartOfWeek(DateTime date)
    {
        // Adding 7 keeps the difference non-negative before the modulo: with Monday first,
        // Wednesday gives (7+3-1)%7 = 2 and Sunday gives (7+0-1)%7 = 6, both landing on the
        // preceding Monday.
        int delta = (7 + ((int)date.DayOfWeek - (int)System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)) % 7;
        return date.AddDays(-delta).Date;
    }

    /// <summary>
    /// Builds the toolbar text: the long date when the list is empty or has one date, the
    /// year-month pattern in Month view, and otherwise a span from the first to the last date.
    /// </summary>
    private string GetRangeTitle(IReadOnlyList<DateTime> days)
    {
        if (days.Count == 0)
        {
            return CurrentDate.ToString("D", System.Globalization.CultureInfo.CurrentCulture);
        }

        if (View == SxSchedulerView.Month)
        {
            return CurrentDate.ToString("Y", System.Globalization.CultureInfo.CurrentCulture);
        }

        if (days.Count == 1)
        {
            return days[0].ToString("D", System.Globalization.CultureInfo.CurrentCulture);
        }

        // Interpolation formats with the current culture, e.g. a week from March 4 to 10, 2024
        // reads "Mar 4 - Mar 10, 2024" under English month names.
        return $"{days[0]:MMM d} - {days[^1]:MMM d, yyyy}";
    }

    /// <summary>
    /// Used only for month cells; the today marker is added when the cell date matches the local
    /// system date, and the null entry is filtered out when it does not.
    /// </summary>
    private string GetDayClass(DateTime day)
    {
        return string.Join(" ", new[]
        {
            "sx-scheduler__day",
            day.Date == DateTime.Today ? "sx-is-today" : null,
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Math.Max keeps the custom property at least 1 when no dates are passed.
    /// </summary>
    private static string GetColumnsStyle(int count)
    {
        return $"--sx-scheduler-column-count: {Math.Max(1, count)};";
    }

    /// <summary>
    /// Returns a fragment rendering one event as a button; its sequence numbers belong to this
    /// fragment, so they may overlap nothing in the caller.
    /// </summary>
    private RenderFragment RenderEvent(SxSchedulerEvent item, bool compact)
    {
        return builder =>
        {
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "type", "button");
            builder.AddAttribute(104, "class", GetEventClass(item, compact));
            builder.AddAttribute(105, "title", item.Description);
            // The button is disabled when either the whole component or this single event is
            // disabled.
            builder.AddAttribute(106, "disabled", IsDisabled || item.Disabled);
            // The HTML draggable attribute is enumerated rather than boolean, so it is written as
            // the text true or false.
            builder.AddAttribute(107, "draggable", AllowEventDrag && !IsDisabled && !item.Disabled ? "true" : "false");
            // Drag start is wired on every event; HandleEventDragStart itself ignores events that
            // may not be dragged.
            builder.AddAttribute(108, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => HandleEventDragStart(item)));
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEventClick.InvokeAsync(item)));
            builder.AddAttribute(110, "brinorex-blazor");
            if (EventTemplate != null)
            {
                // A supplied template replaces the whole button content, including the icon and
                // time span of the default layout.
                builder.AddContent(111, EventTemplate(item));
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(item.Icon))
                {
                    builder.OpenComponent<SxIcon>(112);
                    builder.AddComponentParameter(113, "Name", item.Icon);
                    builder.AddComponentParameter(114, "Class", "sx-scheduler__event-icon");
                    // The icon colour key is derived from both the event title and the icon name.
                    builder.AddComponentParameter(115, "ColorKey", SxIconColorKey.From(item.Title, item.Icon));
                    builder.CloseComponent();
                }

                builder.OpenElement(116, "span");
                builder.AddAttribute(117, "class", "sx-scheduler__event-main");
                builder.AddAttribute(118, "brinorex-blazor");
                builder.OpenElement(119, "span");
                builder.AddAttribute(120, "class", "sx-scheduler__event-title");
                builder.AddAttribute(121, "brinorex-blazor");
                builder.AddContent(122, item.Title);
                builder.CloseElement();
                // Compact rendering, used in month cells, shows only the title and omits the start
                // and end times.
                if (!compact)
                {
                    builder.OpenElement(123, "span");
                    builder.AddAttribute(124, "class", "sx-scheduler__event-time");
                    builder.AddAttribute(125, "brinorex-blazor");
                    builder.AddContent(126, item.Start.ToString("t", System.Globalization.CultureInfo.CurrentCulture));
                    builder.AddContent(127, " - ");
                    builder.AddContent(128, item.End.ToString("t", System.Globalization.CultureInfo.CurrentCulture));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// The draggable and resizable modifiers depend on the component switches and the event's own
    /// Disabled flag, not on the component's disabled state.
    /// </summary>
    private string GetEventClass(SxSchedulerEvent item, bool compact)
    {
        return string.Join(" ", new[]
        {
            "sx-scheduler__event",
            compact ? "sx-scheduler__event--compact" : null,
            AllowEventDrag && !item.Disabled ? "sx-scheduler__event--draggable" : null,
            AllowEventResize && !item.Disabled ? "sx-scheduler__event--resizable" : null,
            item.Disabled ? "sx-is-disabled" : null,
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Requests an event move through the host callback.
    /// </summary>
    public Task MoveEventAsync(string eventId, DateTime newStart, DateTime? newEnd = null)
    {
        // RequireEvent throws ArgumentException when no event has this id.
        SxSchedulerEvent item = RequireEvent(eventId);
        TimeSpan duration = item.End - item.Start;
        // Without an explicit end, the event keeps its length: an event from 09:00 to 10:30 moved
        // to start at 14:00 is reported as ending at 15:30. The host must apply the change; Events
        // is not modified here.
        return OnEventMove.InvokeAsync(new SxSchedulerEventMoveEventArgs(item, newStart, newEnd ?? newStart.Add(duration)));
    }

    /// <summary>
    /// Requests an event resize through the host callback.
    /// </summary>
    public Task ResizeEventAsync(string eventId, DateTime newEnd)
    {
        // Only reports the new end through OnEventResize; nothing in the rendered markup calls
        // this, so resizing happens when the host calls this method directly.
        SxSchedulerEvent item = RequireEvent(eventId);
        return OnEventResize.InvokeAsync(new SxSchedulerEventResizeEventArgs(item, newEnd));
    }

    /// <summary>
    /// Records the dragged id only when dragging is enabled and the event is not disabled, so later
    /// drops of other items find no id and return early.
    /// </summary>
    private void HandleEventDragStart(SxSchedulerEvent item)
    {
        if (!AllowEventDrag || item.Disabled)
        {
            return;
        }

        _draggedEventId = item.Id;
    }

    /// <summary>
    /// Exists only to give ondragover a handler so that the prevent-default flag set on the cells
    /// takes effect.
    /// </summary>
    private Task HandleSchedulerDragOver(DragEventArgs args)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves the dragged event to the dropped date, keeping its time of day and duration.
    /// </summary>
    private async Task HandleEventDropAsync(DateTime day)
    {
        // Returns early without clearing the id, so a drop while dragging is disabled leaves any
        // recorded id in place.
        if (!AllowEventDrag || string.IsNullOrEmpty(_draggedEventId))
        {
            return;
        }

        // If the dragged id is no longer in Events (for example when the host replaced the list
        // between drag start and drop), the id is cleared and the drop is ignored.
        SxSchedulerEvent? item = EffectiveEvents.FirstOrDefault(entry => string.Equals(entry.Id, _draggedEventId, StringComparison.Ordinal));
        _draggedEventId = null;
        if (item == null)
        {
            return;
        }
        // Combines the dropped date with the original clock time: a Monday 09:00 to 10:00 event
        // dropped on Thursday becomes Thursday 09:00, and MoveEventAsync keeps the end one hour
        // later.
        DateTime start = day.Date.Add(item.Start.TimeOfDay);
        await MoveEventAsync(item.Id, start);
    }

    /// <summary>
    /// Ids are compared ordinally and case-sensitively; with duplicate ids, the first match in
    /// Events order is used.
    /// </summary>
    private SxSchedulerEvent RequireEvent(string eventId)
    {
        return EffectiveEvents.FirstOrDefault(item => string.Equals(item.Id, eventId, StringComparison.Ordinal))
               ?? throw new ArgumentException($"Scheduler event '{eventId}' was not found.", nameof(eventId));
    }
}
