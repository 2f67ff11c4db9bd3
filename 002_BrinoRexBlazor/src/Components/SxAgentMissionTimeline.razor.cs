/*
 * Lists a mission's runs, reports the selected one to the parent through the
 * SelectedRunId/SelectedRunIdChanged binding pair, and builds each run's localized caption in
 * RunLabel.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public partial class SxAgentMissionTimeline : SxComponentBase
{
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter] [EditorRequired] public IReadOnlyList<BrinoRex.Blazor.Presentation.SxAgentMissionViewModel.MissionRunVm>? Runs { get; set; }
    [Parameter] public string? SelectedRunId { get; set; }
    [Parameter] public EventCallback<string?> SelectedRunIdChanged { get; set; }

    /// <summary>
    /// Re-selecting the current run (case-sensitive ordinal match) skips the callback and returns a
    /// completed task.
    /// </summary>
    private Task HandleSelectedAsync(string runId)
        => string.Equals(runId, SelectedRunId, StringComparison.Ordinal)
            ? Task.CompletedTask
            : SelectedRunIdChanged.InvokeAsync(runId);

    /// <summary>
    /// Initial runs get a fixed label; rework, follow-up and any other kind pass the run's ordinal
    /// as a format argument.
    /// </summary>
    private string RunLabel(BrinoRex.Blazor.Presentation.SxAgentMissionViewModel.MissionRunVm run) => run.Kind switch
    {
        BrinoRex.Blazor.Presentation.SxAgentMissionViewModel.MissionRunKind.Initial => L["AgentMission.Timeline.Initial"],
        BrinoRex.Blazor.Presentation.SxAgentMissionViewModel.MissionRunKind.Rework => L["AgentMission.Timeline.Rework", run.Ordinal],
        BrinoRex.Blazor.Presentation.SxAgentMissionViewModel.MissionRunKind.FollowUp => L["AgentMission.Timeline.FollowUp", run.Ordinal],
        _ => L["AgentMission.Timeline.Run", run.Ordinal]
    };
}
