/*
 * Two async methods ask an optional plan completer to fill in a diagnostics UI operator plan. The
 * route method gives the completer a route catalog context and may retry once with an escalated
 * plan. It keeps one of the two answers, merges it into the plan and stamps the context it came
 * from. The property method reads a live component property schema for a route and asks for a
 * property-only completion, escalating once on a weak or off-contract answer. It then tries
 * coverage and descriptor repairs and either auto-accepts the result or sends it to a model review
 * call. Each exit returns a ComponentPropertyPlanCompletion whose property JSON is null whenever
 * no plan was accepted, while coverage, schema and confidence are still passed back where they are
 * known.
 */
using System.Text.Json;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    private async Task<OperatorPlanArguments> CompletePlanWithRouteCatalogAsync(
        string task,
        OperatorPlanArguments plan,
        InteractionMapResult routeMap,
        InteractionMapResult routeIndexMap,
        CancellationToken cancellationToken)
    {
        if (_planCompleter is null)
            return plan;

        // A property mutation that already names a route but carries neither plan JSON nor
        // property JSON is returned untouched, without asking the completer.
        if (IsPropertyMutation(plan.OperationKind)
            && !string.IsNullOrWhiteSpace(plan.TargetRoute)
            && string.IsNullOrWhiteSpace(plan.PlanJson)
            && string.IsNullOrWhiteSpace(plan.PropertyJson))
        {
            return plan;
        }

        // A plan that already has structured content is kept as given, so the completer is only
        // asked to fill plans that have none.
        if (HasAnyStructuredPlan(plan))
            return plan;

        // First give the completer the provider-owned safe catalog plus grouped route resource map. Some
        // Copilot harnesses are more reliable at planning when they are given the live intent surface up
        // front, instead of spending roundtrips discovering the route one tool call at a time.
        var agentObjects = await BuildAgentObjectsForPlanningAsync(plan.TargetRoute, cancellationToken, routeMap.StaticPages).ConfigureAwait(false);
        // Records which context produced the kept completion. It is copied onto the plan only when
        // a completion exists.
        var completionSource = "operator-route-catalog";
        var primaryContext = BuildRoutePlanningContext(completionSource, task, routeMap, routeIndexMap, agentObjects, plan);
        var completion = await _planCompleter.TryCompleteDiagnosticsUiPlanAsync(task, primaryContext, cancellationToken).ConfigureAwait(false);

        // The retry context clears operation kind, route, both JSON fields, coverage and
        // confidence, so the escalated planner is not anchored to the first answer. The gaps JSON
        // explains why the first answer was retried.
        if (ShouldRetryInitialRouteCompletion(completion, routeMap, routeIndexMap))
        {
            var retryPlan = EscalatePlanner(plan with
            {
                OperationKind = null,
                TargetRoute = null,
                PlanJson = null,
                PropertyJson = null,
                RequestCoverageJson = null,
                Confidence = null,
                DiagnosticGapsJson = BuildInitialRouteRetryGapsJson(completion, routeMap, routeIndexMap)
            });
            var retryContext = BuildRoutePlanningContext("operator-route-catalog-quality", task, routeMap, routeIndexMap, agentObjects, retryPlan);
            var retryCompletion = await _planCompleter.TryCompleteDiagnosticsUiPlanAsync(task, retryContext, cancellationToken).ConfigureAwait(false);
            // The choice is checked by reference, so the source changes to the quality label only
            // when the retry result itself was kept.
            var selected = SelectInitialRouteCompletion(completion, retryCompletion, routeMap, routeIndexMap);
            if (ReferenceEquals(selected, retryCompletion))
            {
                completionSource = "operator-route-catalog-quality";
            }

            completion = selected;
        }

        var completed = ApplyCompletion(plan, completion, overwrite: !HasAnyStructuredPlan(plan));
        // When both attempts return null, the plan keeps whatever ApplyCompletion produced and its
        // completion source is left as it was.
        return completion is null ? completed : completed with { CompletionSource = completionSource };
    }

    /// <summary>
    /// Null property JSON in the result means no plan was accepted. Callers can still read the
    /// coverage, schema and confidence that were gathered.
    /// </summary>
    private async Task<ComponentPropertyPlanCompletion> CompletePropertyPlanWithSchemaAsync(
        string task,
        string? route,
        SxComponentPropertyMutationResult? schemaHint,
        OperatorPlanArguments plan,
        string source,
        bool forceModelReview,
        CancellationToken cancellationToken)
    {
        if (_planCompleter is null || _componentPropertyMutations is null)
            return new ComponentPropertyPlanCompletion(null, null);

        // A route that does not normalize ends the call before any schema read, so the result
        // carries no schema.
        var normalizedRoute = NormalizeRoute(route);
        if (normalizedRoute is null)
            return new ComponentPropertyPlanCompletion(null, null);

        var schema = await ReadLiveComponentPropertySchemaAsync(task, normalizedRoute, schemaHint, cancellationToken).ConfigureAwait(false);
        // A null schema or one with zero properties stops here, but the schema that was read is
        // still returned.
        if (schema?.Properties.Count is not > 0)
            return new ComponentPropertyPlanCompletion(null, null, schema);

        var completion = await _planCompleter
            .TryCompleteDiagnosticsUiPlanAsync(task, BuildPropertySchemaPlanningContext(source, task, normalizedRoute, schema, plan), cancellationToken)
            .ConfigureAwait(false);

        // Escalation happens at most once. The context source gains a suffix, so "operator-x"
        // becomes "operator-x-quality", and the helper chooses between the two answers.
        if (ShouldEscalatePlanCompletion(completion) || ViolatesPropertyMutationOnlyContract(completion))
        {
            var escalatedPlan = EscalatePlanner(plan);
            var escalatedCompletion = await _planCompleter
                .TryCompleteDiagnosticsUiPlanAsync(task, BuildPropertySchemaPlanningContext(source + "-quality", task, normalizedRoute, schema, escalatedPlan), cancellationToken)
                .ConfigureAwait(false);
            completion = SelectPropertySchemaCompletion(completion, escalatedCompletion);
        }

        // Still off contract after escalation: the rejection is traced and only coverage and
        // confidence survive.
        if (ViolatesPropertyMutationOnlyContract(completion))
        {
            AppendPropertyPlanReviewTrace(
                task,
                normalizedRoute,
                schema,
                skipped: false,
                accepted: false,
                reason: $"property schema planner returned operationKind '{NormalizeBlank(completion?.OperationKind) ?? "null"}' instead of propertyMutation");
            return new ComponentPropertyPlanCompletion(null, NormalizeBlank(completion?.RequestCoverageJson), schema, completion?.Confidence);
        }

        // A repair derived from coverage is accepted as-is and returned before the confidence
        // threshold is checked.
        if (TryRepairPropertyCompletionFromCoverage(completion, schema, task, out var coverageRepair))
        {
            AppendPropertyPlanReviewTrace(task, normalizedRoute, schema, skipped: true, accepted: true, reason: coverageRepair.Reason);
            return new ComponentPropertyPlanCompletion(coverageRepair.PropertyJson, coverageRepair.RequestCoverageJson, schema, completion?.Confidence);
        }

        // Null confidence passes this test, because "is < 0.45" is false for null. For example,
        // 0.44 is rejected and 0.45 continues.
        if (completion?.Confidence is < 0.45)
            return new ComponentPropertyPlanCompletion(null, completion?.RequestCoverageJson, schema, completion?.Confidence);

        var propertyJson = NormalizeBlank(completion?.PropertyJson);
        var requestCoverageJson = NormalizeBlank(completion?.RequestCoverageJson);
        if (propertyJson is null)
            return new ComponentPropertyPlanCompletion(null, requestCoverageJson, schema, completion?.Confidence);

        // An answer that passes the auto-accept check is returned at once unless a review is
        // forced. A forced review only swaps the trace reason and falls through to the review
        // step.
        if (ShouldAcceptPropertyPlanWithoutModelReview(completion!, propertyJson, requestCoverageJson, schema, task, out var autoReason))
        {
            if (!forceModelReview)
            {
                AppendPropertyPlanReviewTrace(task, normalizedRoute, schema, skipped: true, accepted: true, reason: autoReason);
                return new ComponentPropertyPlanCompletion(propertyJson, requestCoverageJson, schema, completion!.Confidence);
            }

            autoReason = "forced model review for property plan completeness";
        }

        // Descriptor repair works on the parsed values, and the repaired values are serialized
        // again with JsonOptions. Repaired coverage falls back to the earlier coverage when blank.
        var parsedValues = SxComponentPropertyMutationSurface.ParsePropertyValuesJson(propertyJson);
        if (TryRepairPropertyValuesFromDescriptorSemantics(task, parsedValues, requestCoverageJson, schema, out var repairedValues, out var repairedJson, out var repairReason))
        {
            var repairedPropertyJson = JsonSerializer.Serialize(repairedValues, JsonOptions);
            var repairedCoverage = NormalizeBlank(repairedJson) ?? requestCoverageJson;
            var repairedCompletion = completion! with { PropertyJson = repairedPropertyJson, RequestCoverageJson = repairedCoverage };

            // If the repaired plan passes and a review is forced, the repaired values become what
            // the reviewer sees. If it fails, the unrepaired completion goes to review.
            if (ShouldAcceptPropertyPlanWithoutModelReview(repairedCompletion, repairedPropertyJson, repairedCoverage, schema, task, out var repairedAutoReason))
            {
                if (!forceModelReview)
                {
                    AppendPropertyPlanReviewTrace(task, normalizedRoute, schema, skipped: true, accepted: true, reason: repairReason);
                    return new ComponentPropertyPlanCompletion(repairedPropertyJson, repairedCoverage, schema, repairedCompletion.Confidence);
                }

                completion = repairedCompletion;
                propertyJson = repairedPropertyJson;
                requestCoverageJson = repairedCoverage;
                autoReason = "forced model review after descriptor semantic repair";
            }

            AppendPropertyPlanReviewTrace(task, normalizedRoute, schema, skipped: false, accepted: false, reason: repairedAutoReason);
        }

        // The reviewer gets the current completion together with the original plan.
        AppendPropertyPlanReviewTrace(task, normalizedRoute, schema, skipped: false, accepted: false, reason: autoReason);
        var review = await _planCompleter
            .TryCompleteDiagnosticsUiPlanAsync(task, BuildPropertyPlanReviewContext("operator-property-plan-review", task, normalizedRoute, schema, completion, plan), cancellationToken)
            .ConfigureAwait(false);
        var reviewPropertyJson = NormalizeBlank(review?.PropertyJson);
        // A review answer is kept only if its confidence is not below 0.45 (null is allowed), it
        // stays a property mutation, its JSON is non-blank and it passes the same auto-accept
        // check again.
        if (review is not null && review.Confidence is not < 0.45 && !ViolatesPropertyMutationOnlyContract(review) && reviewPropertyJson is not null)
        {
            var reviewCoverage = NormalizeBlank(review.RequestCoverageJson) ?? requestCoverageJson;
            if (!ShouldAcceptPropertyPlanWithoutModelReview(review, reviewPropertyJson, reviewCoverage, schema, task, out var reviewAutoReason))
            {
                AppendPropertyPlanReviewTrace(task, normalizedRoute, schema, skipped: false, accepted: false, reason: reviewAutoReason);
                return new ComponentPropertyPlanCompletion(null, reviewCoverage, schema, review.Confidence);
            }

            return new ComponentPropertyPlanCompletion(reviewPropertyJson, reviewCoverage, schema, review.Confidence);
        }

        // When the review is null or fails its checks, coverage falls back to the pre-review
        // coverage and the property JSON is null.
        var fallbackCoverage = NormalizeBlank(review?.RequestCoverageJson) ?? requestCoverageJson;
        return new ComponentPropertyPlanCompletion(null, fallbackCoverage, schema, review?.Confidence);
    }
}
