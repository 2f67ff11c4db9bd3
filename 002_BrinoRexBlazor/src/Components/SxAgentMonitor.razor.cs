/*
 * Shows the runs an agent orchestrator reports, optionally filtered by AppId, as a list of buttons
 * beside an inspector for one chosen run. RefreshAsync loads the list on initialization and from
 * the refresh button, with the _loading flag disabling that button during a load. Clicking a run
 * calls SelectAsync, which replays the run's events, looks up its status, and feeds both to
 * SxAgentRunView. Selection lives in private fields, so the button highlight and the detail pane
 * are redrawn from the same values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Components;
/// <summary>
/// Monitor view: a run list with a refresh button plus the same inspector
/// used for a single session, replaying the selected run.
/// </summary>
public class SxAgentMonitor
    : SxComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        // The root div carries the caller's id, combined class, style, title and additional
        // attributes from the base component.
        __builder.AddAttribute(2, "class", CombineClass("sx-agent-monitor"));
        __builder.AddAttribute(3, "style", Style);
        __builder.AddAttribute(4, "title", Title);
        __builder.AddMultipleAttributes(5, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, object>>>(AdditionalAttributes));
        __builder.AddAttribute(6, "brinorex-blazor");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "sx-agent-monitor__list");
            __builder.AddAttribute(9, "brinorex-blazor");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "sx-agent-monitor__list-header");
            __builder.AddAttribute(12, "brinorex-blazor");
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "sx-agent-monitor__list-title");
            __builder.AddAttribute(15, "brinorex-blazor");
            // The header is one localized format filled with the list title (ListTitle, else the
            // default) and the current run count, so the count follows every refresh.
            __builder.AddContent(16, L["AgentMonitor.ListTitleWithCount", ListTitle ?? L["AgentMonitor.ListTitle"], _runs.Count]);
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n            ");
            __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxButton>(18);
            __builder.AddComponentParameter(19, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(global::BrinoRex.Blazor.Components.ButtonAppearance.Lightweight));
            __builder.AddComponentParameter(20, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ControlSize>(global::BrinoRex.Blazor.Components.ControlSize.Small));
            __builder.AddComponentParameter(21, "IconStart", "rotate");
            // The refresh button is disabled while a load is in progress, so the button cannot
            // start a second list request until the first one finishes.
            __builder.AddComponentParameter(22, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
            __builder.AddComponentParameter(23, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshAsync)));
            __builder.AddAttribute(24, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(25, L["AgentMonitor.Refresh"]);
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
if (_runs.Count == 0)
{
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "sx-agent-monitor__empty");
            __builder.AddAttribute(28, "brinorex-blazor");
            __builder.AddContent(29, EmptyText ?? L["AgentMonitor.Empty"]);
            __builder.CloseElement();
}
else
{
    foreach (var run in _runs)
    {
            __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxButton>(30);
            // The button whose RunId equals the current selection is highlighted; with no
            // selection, every run uses the secondary appearance.
            __builder.AddComponentParameter(31, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(run.RunId == _selectedRunId ? global::BrinoRex.Blazor.Components.ButtonAppearance.Primary : global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary));
            __builder.AddComponentParameter(32, "Class", "sx-agent-monitor__item");
            __builder.AddComponentParameter(33, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectAsync(run.RunId))));
            __builder.AddAttribute(34, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(35, "span");
                __builder2.AddAttribute(36, "class", "sx-agent-monitor__item-title");
                __builder2.AddAttribute(37, "brinorex-blazor");
                __builder2.AddContent(38, RunTitle(run));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(39, "\n                    ");
                __builder2.OpenElement(40, "span");
                __builder2.AddAttribute(41, "class", StatusClass(run.Status));
                __builder2.AddAttribute(42, "brinorex-blazor");
                __builder2.AddContent(43, StatusText(run.Status));
                __builder2.CloseElement();
            }
            ));
            // Keying by RunId keeps each button's component instance with its run when a refresh
            // reorders or drops runs.
            __builder.SetKey(run.RunId);
            __builder.CloseComponent();
    }
}
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\n\n    ");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "sx-agent-monitor__detail");
            __builder.AddAttribute(47, "brinorex-blazor");
// The detail pane depends only on _selectedRunId, which a refresh does not clear, so the inspector
// keeps the chosen run even after it leaves the list.
if (_selectedRunId is null)
{
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "sx-agent-monitor__empty");
            __builder.AddAttribute(50, "brinorex-blazor");
            __builder.AddContent(51, DetailEmptyText ?? L["AgentMonitor.DetailEmpty"]);
            __builder.CloseElement();
}
else
{
            __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxAgentRunView>(52);
            __builder.AddComponentParameter(53, "Events", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<BrinoRex.AI.Abstractions.BrinoRexAgentEvent>>(_selectedEvents));
            __builder.AddComponentParameter(54, "ShowReasoning", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ShowReasoning));
            __builder.AddComponentParameter(55, "Status", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.AI.Abstractions.BrinoRexAgentRunStatus?>(_selectedStatus));
            __builder.CloseComponent();
}
            __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>Orchestrator to inspect. Required.</summary>
    [Parameter, EditorRequired]
    public IBrinoRexAgentOrchestrator Orchestrator { get; set; } = default!;

    /// <summary>Optional app filter for the run list.</summary>
    [Parameter]
    public string? AppId { get; set; }

    /// <summary>
    /// ListTitle, EmptyText and DetailEmptyText are each optional; a null value falls back to a
    /// localized default.
    /// </summary>
    [Parameter]
    public string? ListTitle { get; set; }

    [Parameter]
    public string? EmptyText { get; set; }

    [Parameter]
    public string? DetailEmptyText { get; set; }

    /// <summary>Show the reasoning channel in the inspector.</summary>
    [Parameter]
    public bool ShowReasoning { get; set; } = true;

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// These start as empty arrays rather than null, so the first render, before loading finishes,
    /// shows the empty-list text and a count of zero.
    /// </summary>
    private IReadOnlyList<BrinoRexAgentRun> _runs = Array.Empty<BrinoRexAgentRun>();
    /// <summary>
    /// A null value means nothing is selected. SelectAsync also compares against this field after
    /// its awaits to decide whether its results are still wanted.
    /// </summary>
    private string? _selectedRunId;
    private IReadOnlyList<BrinoRexAgentEvent> _selectedEvents = Array.Empty<BrinoRexAgentEvent>();
    private BrinoRexAgentRunStatus? _selectedStatus;
    private bool _loading;

    protected override async Task OnInitializedAsync()
    {
        // The list is loaded once at start-up; after that it changes only through RefreshAsync.
        await RefreshAsync();
    }

    /// <summary>Reload the run list.</summary>
    public async Task RefreshAsync()
    {
        // With no orchestrator the method returns before touching _loading, leaving the list
        // unchanged.
        if (Orchestrator is null)
        {
            return;
        }

        _loading = true;
        try
        {
            _runs = await Orchestrator.ListRunsAsync(AppId);
        }
        finally
        {
            // _loading is reset in finally so a failing ListRunsAsync does not leave the refresh
            // button disabled. The exception still propagates, and the StateHasChanged below is
            // skipped.
            _loading = false;
        }

        StateHasChanged();
    }

    private async Task SelectAsync(string runId)
    {
        // The selection is recorded before any await, so a later click can overwrite it while this
        // load is in flight.
        _selectedRunId = runId;
        // The run's events are replayed first and the run record is fetched second, one call after
        // the other.
        var events = await Orchestrator.ReplayAsync(runId);
        var run = await Orchestrator.GetRunAsync(runId);
        // This check drops stale results. For example, if run A is clicked and then B before A's
        // calls finish, _selectedRunId is B at this point, so A's events and status are discarded.
        if (_selectedRunId != runId)
        {
            return;
        }

        // The previous run's events stay displayed until this assignment, because they are not
        // cleared when a new selection starts.
        _selectedEvents = events;
        // If no run record comes back, the status becomes null while the replayed events are still
        // shown.
        _selectedStatus = run?.Status;
        StateHasChanged();
    }

    /// <summary>
    /// Picks a display label: a non-blank Name, then a non-blank Title, else the start of RunId.
    /// For example, RunId "3f9a2c7d1b" gives "3f9a2c7d", and a shorter id such as "r1" is returned
    /// whole because Math.Min caps the slice at its length.
    /// </summary>
    private static string RunTitle(BrinoRexAgentRun run)
    {
        if (!string.IsNullOrWhiteSpace(run.Name))
        {
            return run.Name;
        }

        if (!string.IsNullOrWhiteSpace(run.Title))
        {
            return run.Title!;
        }

        return run.RunId[..Math.Min(8, run.RunId.Length)];
    }

    /// <summary>
    /// Combines a base class with a lowercase modifier from the enum name; for example, Running
    /// gives "sx-agent-monitor__status sx-agent-monitor__status--running".
    /// </summary>
    private static string StatusClass(BrinoRexAgentRunStatus status) =>
        "sx-agent-monitor__status sx-agent-monitor__status--" + status.ToString().ToLowerInvariant();

    /// <summary>
    /// The five named statuses map to localized labels; any other value falls back to the enum's
    /// untranslated ToString text.
    /// </summary>
    private string StatusText(BrinoRexAgentRunStatus status) => status switch
    {
        BrinoRexAgentRunStatus.Running => L["AgentRun.Status.Running"],
        BrinoRexAgentRunStatus.Completed => L["AgentRun.Status.Completed"],
        BrinoRexAgentRunStatus.Failed => L["AgentRun.Status.Failed"],
        BrinoRexAgentRunStatus.Cancelled => L["AgentRun.Status.Cancelled"],
        BrinoRexAgentRunStatus.Interrupted => L["AgentRun.Status.Interrupted"],
        _ => status.ToString()
    };
}
