/*
 * Re-plans an operator task against the controls now on the page. When a plan completer is set, it
 * requests a completion built from the current interaction map and agent objects, retries once
 * with an escalated planner if the first result calls for it, and merges the chosen completion
 * into the plan.
 */
#pragma warning disable CS1591

using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Markdig.Helpers;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{

    private async Task<OperatorPlanArguments> RefreshPlanFromCurrentControlsAsync(
        OperatorPlanArguments plan,
        string route,
        CancellationToken cancellationToken,
        string task,
        InteractionMapResult currentMap)
    {
        // Without a completer the incoming plan comes back unchanged, so this refresh is optional.
        if (_planCompleter == null)
        {
            return plan;
        }

        var agentObjects = await BuildAgentObjectsForPlanningAsync(route, cancellationToken, null).ConfigureAwait(false);
        var completion = await _planCompleter.TryCompleteDiagnosticsUiPlanAsync(
            task,
            BuildCurrentControlsPlanningContext("operator-current-controls", task, route, currentMap, agentObjects, plan),
            cancellationToken).ConfigureAwait(false);

        if (ShouldEscalatePlanCompletion(completion))
        {
            var escalatedPlan = EscalatePlanner(plan);
            // The retry uses a separate context label; SelectPlanCompletion then chooses between
            // the first and quality results.
            var qualityCompletion = await _planCompleter.TryCompleteDiagnosticsUiPlanAsync(
                task,
                BuildCurrentControlsPlanningContext("operator-current-controls-quality", task, route, currentMap, agentObjects, escalatedPlan),
                cancellationToken).ConfigureAwait(false);
            completion = SelectPlanCompletion(completion, qualityCompletion);
        }

        // The source is set after merging, so the refreshed plan reports the current-controls
        // label even after escalation.
        var refreshedPlan = ApplyCompletion(plan, completion, true) with
        {
            CompletionSource = "operator-current-controls"
        };
        // A null completion is traced as a failure with a reason, but the plan built above is
        // still returned.
        AppendPostNavigationPlanRefreshTrace(
            task,
            route,
            completion is not null,
            completion is null ? "The model did not return an executable plan from current-page diagnostics controls." : null,
            completion);
        return refreshedPlan;
    }
}
