/*
 * Holds the inputs for a component showing one agent work item with accept and reject actions: the
 * parent supplies the item, enable flags and callbacks, and binds the reject reason two-way
 * through the RejectReason and RejectReasonChanged pair.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public partial class SxAgentMissionReviewBar : SxComponentBase
{
    [Inject] private BrinoRex.Core.IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter] [EditorRequired] public BrinoRex.AI.Abstractions.BrinoRexAgentWorkItem? Item { get; set; }
    [Parameter] public string? RejectReason { get; set; }
    [Parameter] public EventCallback<string?> RejectReasonChanged { get; set; }
    [Parameter] public EventCallback OnAccept { get; set; }
    [Parameter] public EventCallback OnReject { get; set; }
    [Parameter] public bool CanAccept { get; set; }
    [Parameter] public bool CanReject { get; set; }

    /// <summary>
    /// Known kinds map to their own localizer keys; any other value falls back to the enum member
    /// name, unlocalized.
    /// </summary>
    private string AttemptKindText(BrinoRex.AI.Abstractions.BrinoRexWorkItemReviewAttemptKind kind) => kind switch
    {
        BrinoRex.AI.Abstractions.BrinoRexWorkItemReviewAttemptKind.AgentPrecheck => L["AgentMission.Attempts.Kind.AgentPrecheck"],
        BrinoRex.AI.Abstractions.BrinoRexWorkItemReviewAttemptKind.AgentFinal => L["AgentMission.Attempts.Kind.AgentFinal"],
        BrinoRex.AI.Abstractions.BrinoRexWorkItemReviewAttemptKind.HumanFinal => L["AgentMission.Attempts.Kind.HumanFinal"],
        _ => kind.ToString()
    };
}
