/*
 * Recovers operator plans that failed or found nothing to act on, and runs plans that call actions
 * on live agent objects. The two property-mutation repairs have the plan completer fill
 * `propertyJson` from the live component schema. Each parses the result, checks request coverage
 * and applies the mutation; one keeps the current route and the other first asks the model for a
 * new route and navigates there. The two virtualInput dead-end repairs add current-page evidence
 * to an escalated seed and re-plan through the current-page planner. Agent-object plans are parsed
 * into steps and then invoked one at a time against one snapshot of live objects.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Re-asks the model for a replacement `propertyJson` on the same route. It returns null on any
    /// failed gate and a repair result only when the mutation succeeds, so callers can fall back to
    /// their original outcome. Set `forceModelReview` to pass a review request through to the
    /// live-schema completion.
    /// </summary>
    private async Task<ComponentPropertyMutationRepairResult?> TryRepairComponentPropertyMutationPlanAsync(
        string task,
        string route,
        OperatorNavigationResult navigation,
        OperatorPlanArguments plan,
        string reason,
        SxComponentPropertyMutationResult schemaHint,
        CancellationToken cancellationToken,
        bool forceModelReview = false)
    {
        // Both services are needed for completion and for applying the mutation, and a route that
        // does not normalize cannot be matched to a live schema, so repair is skipped.
        if (_planCompleter is null ||
            _componentPropertyMutations is null ||
            NormalizeRoute(route) is not { } normalizedRoute)
        {
            return null;
        }
        // A trace with `succeeded: null` marks the start of the attempt; each exit below writes a
        // second trace with the outcome.
        AppendPropertyPlanRepairTrace(task, normalizedRoute, reason, plan, schemaHint, succeeded: null);
        var completion = await CompletePropertyJsonFromLiveSchemaAsync(
            task,
            normalizedRoute,
            plan.Confidence,
            plan,
            cancellationToken,
            "operator-property-plan-repair",
            schemaHint,
            forceModelReview).ConfigureAwait(false);
        // A blank or whitespace-only completion counts the same as a missing one.
        if (NormalizeBlank(completion.PropertyJson) is not { } repairedPropertyJson)
        {
            AppendPropertyPlanRepairTrace(task, normalizedRoute, reason, plan, completion.Schema ?? schemaHint, succeeded: false, error: "The model did not return a schema-valid replacement propertyJson.");
            return null;
        }

        // JSON that parses but has no property entries, such as `{}`, is rejected here rather than
        // applied as an empty mutation.
        var repairedValues = SxComponentPropertyMutationSurface.ParsePropertyValuesJson(repairedPropertyJson);
        if (repairedValues.Count == 0)
        {
            AppendPropertyPlanRepairTrace(task, normalizedRoute, reason, plan, completion.Schema ?? schemaHint, succeeded: false, error: "The repaired propertyJson did not contain any property entries.");
            return null;
        }

        // Coverage is required, so the repaired values must account for the request coverage the
        // completion returned. The schema the completion reports is preferred over the hint it was
        // given.
        var coverageValidation = ValidatePropertyCoverage(
            completion.RequestCoverageJson,
            repairedValues,
            requireCoverage: true,
            completion.Schema ?? schemaHint);
        if (!coverageValidation.Succeeded)
        {
            AppendPropertyPlanRepairTrace(task, normalizedRoute, reason, plan, completion.Schema ?? schemaHint, succeeded: false, error: coverageValidation.Error);
            return null;
        }

        var result = await ApplyComponentPropertyMutationAsync(task, normalizedRoute, repairedValues, cancellationToken).ConfigureAwait(false);
        // The outcome trace records the mutation result when it carries properties, and otherwise
        // the schema, so the log always holds some property detail.
        AppendPropertyPlanRepairTrace(task, normalizedRoute, reason, plan, result.Properties.Count > 0 ? result : (completion.Schema ?? schemaHint), result.Succeeded, result.Error);
        return result.Succeeded
            ? new ComponentPropertyMutationRepairResult(result, normalizedRoute, navigation, coverageValidation, completion.RequestCoverageJson)
            : null;
    }

    /// <summary>
    /// Handles a rejected `propertyJson` by dropping the property fields and re-planning from the
    /// current page. It returns null when nothing usable comes back, so the caller keeps the
    /// failure.
    /// </summary>
    private async Task<OperatorPlanArguments?> TryReplanAfterPropertyMutationFailureAsync(
        string task,
        string route,
        OperatorPlanArguments plan,
        SxComponentPropertyMutationResult mutationResult,
        int maxControls,
        CancellationToken cancellationToken)
    {
        if (_planCompleter is null ||
            NormalizeRoute(route) is not { } normalizedRoute)
        {
            return null;
        }

        // Clearing `PropertyJson`, `RequestCoverageJson` and `Confidence` stops the stale property
        // plan from being reused. The single gap entry passes the mutation error to the planner as
        // `available` and points it at virtualInput or agentObjectAction.
        var recoverySeed = EscalatePlanner(plan with
        {
            PropertyJson = null,
            RequestCoverageJson = null,
            Confidence = null,
            DiagnosticGapsJson = JsonSerializer.Serialize(new[]
            {
                new
                {
                    kind = "invalid-property-schema",
                    phrase = task,
                    expected = "live component property descriptors or current-page controls",
                    available = mutationResult.Error,
                    reason = "The previous propertyJson did not match the live typed property schema.",
                    nextAction = "Re-check the operation kind from scoped diagnostics. Use virtualInput or agentObjectAction if current-page controls or live objects are the exact executable surface."
                }
            }, JsonOptions)
        });
        // `forceRefresh: true` asks for a fresh current-page view, since the previous attempt just
        // worked against the page.
        var replannedWithCurrentPage = await CompletePlanFromCurrentPageIfNeededAsync(
            task,
            normalizedRoute,
            recoverySeed,
            maxControls,
            cancellationToken,
            forceRefresh: true).ConfigureAwait(false);

        // Getting the seed instance itself back is treated as no replan. A plan with neither
        // `PlanJson` nor `PropertyJson` is also rejected, unless its kind is explicit navigation
        // only, which needs neither.
        if (ReferenceEquals(replannedWithCurrentPage, recoverySeed) ||
            (string.IsNullOrWhiteSpace(replannedWithCurrentPage.PlanJson) &&
             string.IsNullOrWhiteSpace(replannedWithCurrentPage.PropertyJson) &&
             !IsExplicitNavigationOnly(replannedWithCurrentPage.OperationKind)))
        {
            return null;
        }

        return replannedWithCurrentPage;
    }

    /// <summary>
    /// Used when the chosen route had no live property schema. The model picks a new route, the
    /// operator navigates there, and the mutation is completed from that page's schema. Unlike the
    /// same-route repair, this returns the mutation result even when it failed, as long as a
    /// repaired plan was applied.
    /// </summary>
    private async Task<ComponentPropertyMutationRepairResult?> TryRepairComponentPropertyMutationRouteAsync(
        string task,
        InteractionMapResult routeMap,
        InteractionMapResult? routeIndexMap,
        OperatorPlanArguments plan,
        CancellationToken cancellationToken)
    {
        if (_planCompleter is null || _componentPropertyMutations is null)
        {
            return null;
        }

        AppendPropertyRouteRepairTrace(task, plan);

        // The operation kind, route and all plan payloads are cleared so the model chooses the
        // route again from the route maps instead of repeating the failed one.
        var routeRepairSeed = plan with
        {
            OperationKind = null,
            TargetRoute = null,
            PlanJson = null,
            PropertyJson = null,
            RequestCoverageJson = null,
            Confidence = null
        };
        var repairedPlan = await CompletePlanFromModelIfNeededAsync(
            task,
            routeMap,
            routeIndexMap,
            routeRepairSeed,
            cancellationToken).ConfigureAwait(false);

        // Two attempts are made: the plain seed first, then an escalated seed. Either result must
        // be a property mutation with a route that normalizes. For example, a reply whose kind is
        // virtualInput triggers the escalated try, and a second miss returns null.
        if (!IsPropertyMutation(repairedPlan.OperationKind) ||
            NormalizeRoute(repairedPlan.TargetRoute) is not { } repairedRoute)
        {
            repairedPlan = await CompletePlanFromModelIfNeededAsync(
                task,
                routeMap,
                routeIndexMap,
                EscalatePlanner(routeRepairSeed),
                cancellationToken).ConfigureAwait(false);

            if (!IsPropertyMutation(repairedPlan.OperationKind) ||
                NormalizeRoute(repairedPlan.TargetRoute) is not { } escalatedRepairedRoute)
            {
                return null;
            }

            repairedRoute = escalatedRepairedRoute;
        }

        // Navigation must finish before the live schema is read, because property descriptors come
        // from the page now rendered.
        var navigation = await NavigateIfNeededAsync(
            repairedRoute,
            routeMap,
            visual: true,
            visualDurationMs: DefaultVisualDurationMs,
            defaultDelayMs: 70,
            new DiagnosticsOperationRequestMetadata(
                Source: "ai",
                PromptSummary: task,
                TargetRoute: repairedRoute),
            cancellationToken).ConfigureAwait(false);
        if (!navigation.Succeeded)
        {
            return null;
        }

        // The live completion is preferred, but this path falls back to the model's own
        // `propertyJson` and coverage from the repaired plan when the completion left them blank.
        var completion = await CompletePropertyJsonFromLiveSchemaAsync(
            task,
            repairedRoute,
            repairedPlan.Confidence,
            repairedPlan,
            cancellationToken,
            "operator-property-schema").ConfigureAwait(false);
        var repairedPropertyJson = NormalizeBlank(completion.PropertyJson) ?? NormalizeBlank(repairedPlan.PropertyJson);
        if (repairedPropertyJson is null)
        {
            return null;
        }

        var repairedValues = SxComponentPropertyMutationSurface.ParsePropertyValuesJson(repairedPropertyJson);
        if (repairedValues.Count == 0)
        {
            return null;
        }

        var repairedCoverageJson = NormalizeBlank(completion.RequestCoverageJson) ?? NormalizeBlank(repairedPlan.RequestCoverageJson);
        // Validation uses only `completion.Schema`, with no hint as a fallback, because this route
        // was never tried before and there is no earlier hint.
        var coverageValidation = ValidatePropertyCoverage(
            repairedCoverageJson,
            repairedValues,
            requireCoverage: true,
            completion.Schema);
        if (!coverageValidation.Succeeded)
        {
            return null;
        }

        var result = await ApplyComponentPropertyMutationAsync(task, repairedRoute, repairedValues, cancellationToken).ConfigureAwait(false);
        return new ComponentPropertyMutationRepairResult(result, repairedRoute, navigation, coverageValidation, repairedCoverageJson);
    }

    /// <summary>
    /// Turns a virtualInput plan that matched no current-page controls into a structured assistant
    /// query-and-set plan. Evidence about the current page is attached so the planner can see what
    /// is actually there.
    /// </summary>
    private async Task<StructuredPlanReplanResult?> TryReplanVirtualInputDeadEndAsStructuredPlanAsync(
        string task,
        InteractionMapResult routeMap,
        OperatorPlanArguments plan,
        string route,
        InteractionMapResult currentMap,
        VirtualInputPlanValidation validation,
        int maxControls,
        CancellationToken cancellationToken)
    {
        if (_planCompleter is null)
        {
            return null;
        }

        // The validation error is reused as the evidence reason. A stock message stands in when
        // the validation has none.
        var repairEvidenceJson = BuildVirtualInputDeadEndCurrentPageEvidenceJson(
            route,
            currentMap,
            validation.Error ?? "virtualInput resolved no controls on the current page.");

        // The seed asks for AssistantQueryAndSetValue and removes the dead-end `PlanJson`. The gap
        // entry tells the planner why virtualInput failed.
        var structuredSeed = EscalatePlanner(plan with
        {
            OperationKind = DiagnosticsUiOperationKinds.AssistantQueryAndSetValue,
            PlanJson = null,
            DiagnosticGapsJson = JsonSerializer.Serialize(new[]
            {
                new
                {
                    kind = "virtualinput-current-page-dead-end",
                    phrase = task,
                    expected = "model-planned AssistantQuerySection and AssistantSetFieldValue against live assistant diagnostics",
                    available = validation.Error ?? "virtualInput resolved no controls on the current page.",
                    nextAction = "Re-plan from scoped diagnostics. Use assistantQueryAndSetValue for inspect-and-change assistant-control requests; virtualInput remains the fallback for already-known labels and virtual-delay diagnostics."
                }
            }, JsonOptions)
        });

        // Evidence is merged only when it is non-blank; `maxControls` limits how much of the
        // current map goes into the planner references.
        if (!string.IsNullOrWhiteSpace(repairEvidenceJson))
        {
            structuredSeed = MergePlannerReferences(structuredSeed, repairEvidenceJson, maxControls);
        }

        // `forceCurrentPageDescriptors: true` makes the planner read the live page descriptors
        // rather than an earlier snapshot of the route.
        var replanned = await CompletePlannerFromCurrentPageRepairAsync(
            task,
            route,
            structuredSeed,
            maxControls,
            cancellationToken,
            forceByDefault: true,
            forceCurrentPageDescriptors: true).ConfigureAwait(false);

        // Any structured plan operation is accepted, not only the requested kind, so the planner
        // may settle on a different structured operation.
        if (!IsStructuredPlanOperation(replanned.OperationKind))
        {
            return null;
        }

        // The original validation is copied with `Succeeded = false` and a new message, so the
        // result records that the first plan hit a dead end even though a repair was found.
        return new StructuredPlanReplanResult(
            replanned,
            route,
            currentMap,
            validation with
            {
                Succeeded = false,
                Error = "The previous virtual input plan resolved no controls on the current route; the operator re-planned through scoped diagnostics and repaired the operation."
            });
    }

    /// <summary>
    /// Retries the same dead-end as virtualInput again. The planner must pick controls by their
    /// exact labels from the current page and keep the same route; the new sequence is validated
    /// against `currentMap` before it is returned.
    /// </summary>
    private async Task<VirtualInputPlanRepairResult?> TryRepairVirtualInputPlanDeadEndAsync(
        string task,
        InteractionMapResult routeMap,
        OperatorPlanArguments plan,
        string route,
        InteractionMapResult currentMap,
        VirtualInputPlanValidation validation,
        int maxControls,
        CancellationToken cancellationToken)
    {
        if (_planCompleter is null)
        {
            return null;
        }

        var repairEvidenceJson = BuildVirtualInputDeadEndCurrentPageEvidenceJson(
            route,
            currentMap,
            validation.Error ?? "virtualInput resolved no controls on the current page.");

        // Every earlier payload is cleared and the route is pinned to the current one. The gap
        // entry tells the planner to use only exact labels and not to fall back to a virtual delay
        // or chapter navigation.
        var repairedSeed = EscalatePlanner(plan with
        {
            OperationKind = DiagnosticsUiOperationKinds.VirtualInput,
            TargetRoute = route,
            PlanJson = null,
            PropertyJson = null,
            RequestCoverageJson = null,
            DiagnosticGapsJson = JsonSerializer.Serialize(new[]
            {
                new
                {
                    kind = "virtualinput-current-page-dead-end",
                    phrase = task,
                    expected = "virtualInput steps for controls on the target page",
                    available = validation.Error ?? "virtualInput resolved no controls on the current page.",
                    nextAction = "Re-select using only the exact control labels shown in current-page-controls. Keep the same target route and use virtualInput, not a generic virtual delay or local chapter navigation."
                }
            }, JsonOptions)
        });

        if (!string.IsNullOrWhiteSpace(repairEvidenceJson))
        {
            repairedSeed = MergePlannerReferences(repairedSeed, repairEvidenceJson, maxControls);
        }

        var replanned = await CompletePlannerFromCurrentPageRepairAsync(
            task,
            route,
            repairedSeed,
            maxControls,
            cancellationToken,
            forceByDefault: true).ConfigureAwait(false);

        // The kind and route are forced back after planning, so a model answer that moved to
        // another kind or route is still run as virtualInput on this route.
        var repairedPlan = replanned with
        {
            OperationKind = DiagnosticsUiOperationKinds.VirtualInput,
            TargetRoute = route
        };

        // JSON that cannot be parsed into a sequence ends the repair with null; the parse error in
        // `repairError` is dropped.
        if (!TryResolvePlanSequence(repairedPlan.PlanJson, out var repairedSequence, out var repairError))
        {
            return null;
        }

        // The validation is done against the same current map that showed the dead end, so a
        // repair that still matches no controls is rejected here.
        var repairedValidation = ValidateVirtualInputPlan(
            currentMap,
            task,
            repairedPlan.Confidence,
            repairedSequence!);

        if (!repairedValidation.Succeeded)
        {
            return null;
        }

        // The source override tags the run as this dead-end retry.
        // `PlannerStartedFromDeterministic: false` records that the plan came from the model.
        return new VirtualInputPlanRepairResult(
            repairedPlan,
            route,
            currentMap,
            repairedSequence!,
            repairedValidation,
            SourceOverride: "virtual-input-current-page-dead-end-retry",
            PlannerStartedFromDeterministic: false);
    }

    /// <summary>
    /// Writes one warning advisory that the chosen route had no live property schema. It carries
    /// the plan's kind, route and truncated payloads for later diagnosis, and does nothing when no
    /// advisory log is configured.
    /// </summary>
    private void AppendPropertyRouteRepairTrace(string task, OperatorPlanArguments plan)
    {
        if (_advisoryLog is null)
        {
            return;
        }

        try
        {
            // `propertyJson` is cut to 900 characters and the request to 240, which keeps the
            // entry small. Coverage JSON is stored as a parsed node when `TryParseJsonNode` can
            // read it.
            _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(RunId: null,
                Source: DiagnosticsUiOperatorDomain,
                AppId: DiagnosticsUiOperatorDomain,
                UserRequest: Truncate(task, 240),
                FactData: new JsonObject
                {
                    ["operationKind"] = NormalizeBlank(plan.OperationKind),
                    ["targetRoute"] = NormalizeRoute(plan.TargetRoute),
                    ["hasPropertyJson"] = !string.IsNullOrWhiteSpace(plan.PropertyJson),
                    ["hasRequestCoverage"] = !string.IsNullOrWhiteSpace(plan.RequestCoverageJson)
                },
                Advisories:
                [
                    new DiagnosticsAdvisoryEntry(EntryId: null, CapturedAtUtc: null,
                        Kind: "diagnostics-property-route-schema.missing",
                        Severity: "warning",
                        Category: "diagnostics-planning",
                        ScopeType: "assistant-submit",
                        ScopeId: null,
                        ScopeIndex: null,
                        SourcePath: NormalizeRoute(plan.TargetRoute),
                        ComponentKind: NormalizeBlank(plan.OperationKind),
                        ElementId: "property-route-repair",
                        Title: "Diagnostics UI operator could not find live property schema for selected route",
                        Outcome: "Property mutations need a route with live component property descriptors before the operator can validate ids, options, and coverage.",
                        SuggestedAction: "Re-plan against the live route catalog and target-page schema; do not add localized phrase-specific route aliases in code.",
                        StateSummary: null,
                        FactData: new JsonObject
                        {
                            ["operationKind"] = NormalizeBlank(plan.OperationKind),
                            ["targetRoute"] = NormalizeRoute(plan.TargetRoute),
                            ["propertyJson"] = Truncate(plan.PropertyJson, 900),
                            ["requestCoverage"] = TryParseJsonNode(plan.RequestCoverageJson)
                        },
                        Tags: new Dictionary<string, string>
                        {
                            ["operator"] = "diagnostics-ui",
                            ["planningSource"] = "property-route-repair"
                        })
                ]));
        }
        catch (Exception)
        {
            // Repair tracing must never change the original operator decision.
        }
    }

    /// <summary>
    /// Returns the route's last path segment when it begins with the case-sensitive `Sx` prefix,
    /// otherwise null. For example, a normalized route `/docs/SxGrid` gives `SxGrid`, while
    /// `/docs/grid` and `/` give null.
    /// </summary>
    private static string? ParseComponentName(string? route)
    {
        if (NormalizeRoute(route) is not { } normalized)
        {
            return null;
        }

        var lastSegment = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return !string.IsNullOrWhiteSpace(lastSegment) &&
               lastSegment.StartsWith("Sx", StringComparison.Ordinal)
            ? lastSegment
            : null;
    }

    /// <summary>
    /// Wraps `ResolvePlanSequence` so parse failures become a false result with the exception
    /// message. Only JSON, invalid-operation and not-supported exceptions are caught; any other
    /// exception still propagates.
    /// </summary>
    private static bool TryResolvePlanSequence(
        string? planJson,
        out VirtualInputSequenceRequest? sequence,
        out string? error)
    {
        try
        {
            sequence = ResolvePlanSequence(planJson);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            sequence = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks that `planJson` parses for the given kind: the agent-object parser for
    /// agentObjectAction, and the virtual-input sequence parser for every other kind. The parsed
    /// plan is discarded; only success and the error are reported.
    /// </summary>
    private static bool TryResolveStructuredPlanForOperation(
        string? operationKind,
        string? planJson,
        out string? error)
    {
        if (IsAgentObjectAction(operationKind))
        {
            return TryResolveAgentObjectActionPlan(planJson, out _, out error);
        }

        return TryResolvePlanSequence(planJson, out _, out error);
    }

    /// <summary>
    /// Accepts either an `actions` array of step objects or one step written directly on the root
    /// object. The result is an ordered plan with at least one step.
    /// </summary>
    private static bool TryResolveAgentObjectActionPlan(
        string? planJson,
        out AgentObjectActionPlan? plan,
        out string? error)
    {
        plan = null;
        try
        {
            var normalizedJson = NormalizeBlank(planJson);
            if (normalizedJson is null)
            {
                error = "planJson is required for agentObjectAction.";
                return false;
            }

            // A valid JSON document that is not an object, such as `[]` or `"x"`, is rejected here
            // with its own message.
            if (JsonNode.Parse(normalizedJson) is not JsonObject root)
            {
                error = "agentObjectAction planJson must be a JSON object.";
                return false;
            }

            var actions = new List<AgentObjectActionStep>();
            // An `actions` key with a JSON null value is treated as absent, so the root object is
            // then read as one step.
            if (root.TryGetPropertyValue("actions", out var actionsNode) && actionsNode is not null)
            {
                if (actionsNode is not JsonArray array)
                {
                    error = "agentObjectAction actions must be an array.";
                    return false;
                }

                // The first bad entry stops parsing, so the error names that entry's problem and
                // no partial plan is returned.
                foreach (var node in array)
                {
                    if (node is not JsonObject obj)
                    {
                        error = "agentObjectAction action entries must be objects.";
                        return false;
                    }

                    if (!TryResolveAgentObjectActionStep(obj, out var actionStep, out error))
                    {
                        return false;
                    }

                    actions.Add(actionStep!);
                }
            }
            else if (TryResolveAgentObjectActionStep(root, out var singleAction, out error))
            {
                actions.Add(singleAction!);
            }
            else
            {
                return false;
            }

            // Reached with an empty `actions` array, such as `{"actions": []}`.
            if (actions.Count == 0)
            {
                error = "agentObjectAction planJson must include at least one action.";
                return false;
            }

            plan = new AgentObjectActionPlan(actions);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads one step and takes the first non-blank of several key spellings. For example,
    /// `{"objectName":"Cart","member":"Clear"}` gives object query `Cart` and member `Clear`. The
    /// out `step` is first given an empty placeholder because it must be assigned on every path, so
    /// when this returns false it holds that placeholder, not null.
    /// </summary>
    private static bool TryResolveAgentObjectActionStep(
        JsonObject obj,
        out AgentObjectActionStep? step,
        out string? error)
    {
        step = new AgentObjectActionStep("", "", null, null);
        var objectQuery = NormalizeBlank(ReadString(obj, "objectQuery"))
                          ?? NormalizeBlank(ReadString(obj, "objectName"))
                          ?? NormalizeBlank(ReadString(obj, "object"));
        var memberName = NormalizeBlank(ReadString(obj, "memberName"))
                         ?? NormalizeBlank(ReadString(obj, "actionName"))
                         ?? NormalizeBlank(ReadString(obj, "member"));
        if (objectQuery is null)
        {
            error = "agentObjectAction requires objectQuery.";
            return false;
        }

        if (memberName is null)
        {
            error = "agentObjectAction requires memberName.";
            return false;
        }

        JsonObject? arguments = null;
        JsonNode? argumentsNode = null;
        // `arguments` takes priority: if that key exists, even with a null value, `args` is not
        // read. `args` is used only when `arguments` is absent and `args` is non-null.
        if (obj.TryGetPropertyValue("arguments", out var parsedArgumentsNode) ||
            obj.TryGetPropertyValue("args", out parsedArgumentsNode) &&
            parsedArgumentsNode is not null)
        {
            argumentsNode = parsedArgumentsNode;
        }

        if (argumentsNode is not null)
        {
            if (argumentsNode is not JsonObject argumentObject)
            {
                error = "agentObjectAction arguments must be an object when present.";
                return false;
            }

            // The arguments are deep-cloned out of the parsed tree, since a `JsonNode` can belong
            // to only one parent and the step keeps its own copy.
            arguments = (JsonObject)argumentObject.DeepClone();
        }

        step = new AgentObjectActionStep(
            objectQuery,
            memberName,
            arguments,
            NormalizeBlank(ReadString(obj, "scopeKey")));
        error = null;
        return true;
    }

    /// <summary>
    /// Runs the steps in order against one list of live objects fetched before the loop. It stops
    /// at the first failing step, and the results hold every step up to and including that one.
    /// Steps already invoked are not undone.
    /// </summary>
    private async Task<AgentObjectActionExecutionResult> ExecuteAgentObjectActionPlanAsync(
        AgentObjectActionPlan plan,
        string? route,
        CancellationToken cancellationToken)
    {
        if (_agentObjects is null)
        {
            return AgentObjectActionExecutionFailed(plan, "Live agent object diagnostics are not available.");
        }

        // Objects are listed once, so objects created by an earlier step in this plan are not
        // visible to later steps.
        var objects = await _agentObjects.ListObjectsAsync(cancellationToken).ConfigureAwait(false);
        if (!objects.Succeeded)
        {
            return AgentObjectActionExecutionFailed(plan, objects.Error ?? "Could not list live agent objects.");
        }

        var results = new List<AgentObjectActionExecutionStep>();
        foreach (var action in plan.Actions)
        {
            // The object is chosen by exact name, and then its route scope is checked separately.
            // A name match on the wrong page therefore gets the scope error, not the not-found
            // error.
            var selected = SelectExactAgentObjectForRoute(objects.Objects, action.ObjectQuery, route);
            if (selected is null)
            {
                var error = $"Live agent object not found by exact name: {action.ObjectQuery}.";
                results.Add(new AgentObjectActionExecutionStep(
                    action,
                    DiagnosticsAgentObjectInvokeResult.Failed(error)));
                return new AgentObjectActionExecutionResult(false, results, error);
            }

            if (!AgentObjectAppliesToRoute(selected, route))
            {
                var error = $"Live agent object '{selected.Name}' is not scoped to route '{NormalizeRoute(route) ?? "(none)"}'.";
                results.Add(new AgentObjectActionExecutionStep(
                    action,
                    DiagnosticsAgentObjectInvokeResult.Failed(error)));
                return new AgentObjectActionExecutionResult(false, results, error);
            }

            // Member names match ordinally, so letter case must agree exactly; `clear` will not
            // find `Clear`.
            var member = selected.Members.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, action.MemberName, StringComparison.Ordinal));
            if (member is null)
            {
                var error = $"Live agent object '{selected.Name}' does not expose action member '{action.MemberName}'.";
                results.Add(new AgentObjectActionExecutionStep(
                    action,
                    DiagnosticsAgentObjectInvokeResult.Failed(error)));
                return new AgentObjectActionExecutionResult(false, results, error);
            }

            // A member that exists can still be refused by `ValidateAgentObjectActionMember`. Its
            // message becomes the failed step's error and the overall error.
            var validationError = ValidateAgentObjectActionMember(selected, member);
            if (validationError is not null)
            {
                results.Add(new AgentObjectActionExecutionStep(
                    action,
                    DiagnosticsAgentObjectInvokeResult.Failed(validationError)));
                return new AgentObjectActionExecutionResult(false, results, validationError);
            }

            // Each invocation gets its own clone of the arguments so the request never shares the
            // plan's node, and the same plan can be run again.
            var invoke = await _agentObjects.InvokeAsync(
                new DiagnosticsAgentObjectInvokeRequest(
                    selected.Name,
                    member.Name,
                    action.Arguments is null ? null : (JsonObject)action.Arguments.DeepClone(),
                    action.ScopeKey),
                cancellationToken).ConfigureAwait(false);

            results.Add(new AgentObjectActionExecutionStep(action, invoke));
            if (!invoke.Succeeded)
            {
                // The error falls back in order: the invoke error, then the inner result's error,
                // then a generic message that names the member.
                var error = invoke.Error ?? invoke.Result?.Error ?? $"Live agent object action '{member.Name}' failed.";
                return new AgentObjectActionExecutionResult(false, results, error);
            }
        }

        return new AgentObjectActionExecutionResult(true, results, null);
    }
}
