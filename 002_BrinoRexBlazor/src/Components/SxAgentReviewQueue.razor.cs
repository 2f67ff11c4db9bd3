/*
 * Code-behind for a review queue component that narrows pending approvals to one run when a run id
 * filter is set, and supplies the permission actions each approval offers. It also checks whether
 * a string parses as a JSON object, and maps a decision's verdict to a tag appearance and a
 * localized label. Only the filter reads component state (RunIdFilter), and only the label reads
 * the localizer L.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

public partial class SxAgentReviewQueue : LocalizedComponentBase
{
    [Parameter] public string? RunIdFilter { get; set; }

    [Parameter] public bool ShowWorkboard { get; set; } = true;

    [Parameter] public bool ShowEmptyState { get; set; } = true;

    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// A blank or whitespace filter returns the input list unchanged. Otherwise RunId must match
    /// exactly under ordinal comparison, so "Run1" does not match "run1".
    /// </summary>
    private IReadOnlyList<BrinoRexPendingApproval> FilterApprovals(IReadOnlyList<BrinoRexPendingApproval> approvals)
    {
        if (string.IsNullOrWhiteSpace(RunIdFilter))
        {
            return approvals;
        }

        IReadOnlyList<BrinoRexPendingApproval> filtered = approvals
            .Where(approval => string.Equals(approval.RunId, RunIdFilter, StringComparison.Ordinal))
            .ToList();
        return filtered;
    }

    private static IReadOnlyList<BrinoRexPermissionAction> AllowedActions(
        BrinoRexPendingApproval approval)
    {
        // An approval that lists no actions falls back to offering only Approve and Deny.
        if (approval.AllowedActions.Count > 0)
        {
            return approval.AllowedActions;
        }

        return [BrinoRexPermissionAction.Approve, BrinoRexPermissionAction.Deny];
    }

    private static bool IsJsonObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            // Valid JSON that is not an object, such as "[1]" or "null", returns false, and
            // malformed text is caught below.
            return JsonNode.Parse(json) is JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static TagAppearance DecisionAppearance(BrinoRexPermissionDecision? decision)
    {
        // A null decision, or a verdict not listed here, gives Neutral.
        TagAppearance appearance = decision?.Verdict switch
        {
            BrinoRexPermissionVerdict.Deny => TagAppearance.Danger,
            BrinoRexPermissionVerdict.Approve => TagAppearance.Success,
            BrinoRexPermissionVerdict.ApproveWithChanges => TagAppearance.Brand,
            _ => TagAppearance.Neutral
        };
        return appearance;
    }

    private string DecisionText(BrinoRexPermissionDecision? decision)
    {
        // A null decision, or a verdict not listed here, yields an empty label.
        string text = decision?.Verdict switch
        {
            BrinoRexPermissionVerdict.Deny => L["AgentReview.Decided.Denied"],
            BrinoRexPermissionVerdict.Approve => L["AgentReview.Decided.Approved"],
            BrinoRexPermissionVerdict.ApproveWithChanges => L[
                "AgentReview.Decided.ApprovedWithChanges"],
            _ => string.Empty
        };
        return text;
    }
}
