/*
 * Runs one model-planned UI task from start to finish. RunDiagnosticsUiTaskAsync reads the route's
 * interaction map and route index, and asks the planners for a plan when the model sent no
 * planJson or propertyJson. It then navigates and dispatches by operation kind to a property
 * mutation, a live agent object action or a virtual input sequence. Every branch after the audit
 * run starts also completes that run, and every exit returns the JSON shape built by TaskResult.
 * The smaller members classify operation kinds, choose between a first and a retried planner
 * completion, build dead-end evidence for the next planner round, and write planning traces to the
 * advisory log.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>The operation kinds a plan names.</summary>
internal static class DiagnosticsUiOperationKinds
{
    /// <summary>
    /// IsKind strips hyphens and ignores case before comparing with these, so "property-mutation"
    /// and "PROPERTYMUTATION" both match PropertyMutation.
    /// </summary>
    public const string Navigate = "navigate";
    public const string VirtualInput = "virtualInput";
    public const string PropertyMutation = "propertyMutation";
    public const string AgentObjectAction = "agentObjectAction";
    public const string AssistantQueryAndSetValue = "assistantQueryAndSetValue";
}

// The operator's task entry point and the members the other parts call.
public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Runs one UI task: completes the plan from the route catalog when the model sent none, opens
    /// the route, then sets component properties, invokes live agent object actions or plays the
    /// virtual input sequence, each validated against live diagnostics and audited as one operation.
    /// </summary>
    [SxAgentAction("Run a safe model-planned app-owned UI operation using diagnostics. Use this after the model has chosen targetRoute and supplied an exact planJson or propertyJson for non-navigation work. It validates route, property, option, objectId, and selector references against live diagnostics metadata, executes with visible virtual cursor/trail by default when input is needed, verifies by reading diagnostics again, and writes an AI diagnostics operation audit record.",
        Name = "run-diagnostics-ui-task", Domain = DiagnosticsUiOperatorDomain, Risk = BrinoRexToolRiskLevel.Medium,
        SideEffect = BrinoRexAgentSideEffect.Navigation)]
    public async Task<JsonObject> RunDiagnosticsUiTaskAsync(
        string task,
        string? targetRoute = null,
        string? planJson = null,
        string? propertyJson = null,
        string? requestCoverage = null,
        double? confidence = null,
        string? candidates = null,
        string? operationKind = null,
        bool visual = true,
        int visualDurationMs = DefaultVisualDurationMs,
        int defaultDelayMs = 70,
        int maxControls = 160,
        string? plannerProviderId = null,
        string? plannerModelId = null,
        string? plannerRoutePolicy = null,
        string? plannerRouteSessionId = null,
        CancellationToken cancellationToken = default)
    {
        // A blank task fails before any diagnostics are read or an audit run starts, so plan,
        // navigation and route are all null in this result.
        if (string.IsNullOrWhiteSpace(task))
        {
            return TaskResult(false, null, null, null, "A task is required.", "task-required");
        }

        // Only the kind, route and JSON fields are normalized here; confidence and the planner
        // provenance arguments go into the plan as passed.
        var plan = new OperatorPlanArguments(NormalizeBlank(operationKind), NormalizeRoute(targetRoute), NormalizeBlank(planJson), NormalizeBlank(propertyJson),
            NormalizeBlank(requestCoverage), confidence, plannerProviderId, plannerModelId, plannerRoutePolicy, plannerRouteSessionId);
        // Both maps are read before any planning. The first is read without controls and the
        // second is read given the first. Both feed the route catalog completion and RouteIsKnown
        // through their StaticPages.
        var routeMap = await ReadInteractionMapAsync(plan.TargetRoute, includeControls: false, maxControls, task, cancellationToken).ConfigureAwait(false);
        var routeIndexMap = await ReadRouteIndexMapAsync(plan.TargetRoute, maxControls, routeMap, cancellationToken).ConfigureAwait(false);
        // Only a plan with neither JSON nor an explicit navigate-with-route goes to the route
        // catalog planner, so a plan the model supplied is never replaced here.
        if (!HasAnyStructuredPlan(plan))
        {
            plan = await CompletePlanWithRouteCatalogAsync(task, plan, routeMap, routeIndexMap, cancellationToken).ConfigureAwait(false);
        }

        // After catalog completion, a target route alone is enough to go on, because planning is
        // retried against the opened page below. Without a route there is nothing to open, so the
        // task fails before any audit run exists and only a trace records it.
        if (!HasAnyStructuredPlan(plan) && plan.TargetRoute is null)
        {
            const string missingPlan = "The model did not provide an executable plan (targetRoute with planJson or propertyJson).";
            var notNavigated = new OperatorNavigationResult(false, plan.TargetRoute, routeMap.Page?.Route, missingPlan, true, "no-structured-plan");
            AppendMissingStructuredPlanTrace(task, plan, MissingStructuredPlanErrorCode(plan.OperationKind), missingPlan, notNavigated, null, null);
            return TaskResult(false, plan, null, routeMap.Page?.Route, missingPlan, MissingStructuredPlanErrorCode(plan.OperationKind));
        }

        // The audit run starts here, so every later return must complete it. The navigation
        // request carries the same operation metadata, and the prompt summary is cut to 240
        // characters.
        var operation = new DiagnosticsOperationRequestMetadata(Source: "ai", PromptSummary: Truncate(task, 240), TargetRoute: plan.TargetRoute);
        var run = AgentDiagnosticsOperationAudit.Start(_operationAudit, operation, Truncate(task, 240), plan.TargetRoute);
        var navigation = await NavigateIfNeededAsync(plan.TargetRoute, routeMap, visual, visualDurationMs, defaultDelayMs, operation, cancellationToken).ConfigureAwait(false);
        // When navigation reports no current route, the planned target route is used for all later
        // steps.
        var route = navigation.CurrentRoute ?? plan.TargetRoute;
        // Second planning round, against the controls of the page that is now open. It runs only
        // after a successful navigation, for a kind other than navigate, with still no JSON plan;
        // allowPropertyMutation lets this round answer with propertyJson too.
        if (navigation.Succeeded && route is not null && !IsExplicitNavigationOnly(plan.OperationKind) && plan.PlanJson is null && plan.PropertyJson is null)
        {
            // The page is open now: the model plans the input from the controls it shows.
            plan = await CompletePlanFromCurrentPageIfNeededAsync(task, route, plan, maxControls, cancellationToken, allowPropertyMutation: true).ConfigureAwait(false);
        }

        // A failed navigation and an explicit navigate kind both end here. The run is completed
        // with the route actually reached, and the navigation reason becomes the error code only
        // on failure.
        if (!navigation.Succeeded || IsExplicitNavigationOnly(plan.OperationKind))
        {
            await CompleteNavigationOnlyAsync(run, navigation, navigation.CurrentRoute ?? navigation.Route, cancellationToken).ConfigureAwait(false);
            return TaskResult(navigation.Succeeded, plan, navigation, navigation.CurrentRoute, navigation.Error, navigation.Succeeded ? null : navigation.Reason);
        }

        // Planning against the open page can still come back empty. This closes the audit run as a
        // failure instead of leaving it open.
        if (plan.PlanJson is null && plan.PropertyJson is null)
        {
            const string noPlan = "The route is open, but no executable plan (planJson or propertyJson) was planned for its controls.";
            await AgentDiagnosticsOperationAudit.CompleteFailureAsync(_operationAudit, run, "No executable plan for the page.", noPlan, cancellationToken).ConfigureAwait(false);
            return TaskResult(false, plan, navigation, route, noPlan, MissingStructuredPlanErrorCode(plan.OperationKind));
        }

        // Property mutation is chosen by its kind, even when planJson is also set, or implicitly
        // when only propertyJson exists. This check comes before the agent object check, so it
        // wins over every other kind.
        if (IsPropertyMutation(plan.OperationKind) || (plan.PlanJson is null && plan.PropertyJson is not null))
        {
            var values = SxComponentPropertyMutationSurface.ParsePropertyValuesJson(plan.PropertyJson);
            // When no property values parse, the route's live property schema is read and the
            // planner is asked for propertyJson. If that also yields nothing, a failed mutation
            // result is built without applying anything.
            if (values.Count == 0)
            {
                var completion = await CompletePropertyJsonFromLiveSchemaAsync(task, route, plan.Confidence, plan, cancellationToken, "operator-property-schema").ConfigureAwait(false);
                values = SxComponentPropertyMutationSurface.ParsePropertyValuesJson(completion.PropertyJson);
            }

            var mutation = values.Count == 0
                ? SxComponentPropertyMutationResult.Failed("propertyJson names no property values.", null, route)
                : await ApplyComponentPropertyMutationAsync(task, route, values!, cancellationToken).ConfigureAwait(false);
            // The audit run is completed with the mutation result before the task result is built,
            // on success and failure alike.
            await AgentDiagnosticsOperationAudit.CompleteComponentPropertyMutationAsync(_operationAudit, run, mutation, cancellationToken).ConfigureAwait(false);
            var propertyResult = TaskResult(mutation.Succeeded, plan, navigation, route, mutation.Error, mutation.Succeeded ? null : "property-mutation-failed");
            // The mutation's property list is attached under "properties" whatever the outcome.
            propertyResult["properties"] = JsonSerializer.SerializeToNode(mutation.Properties, JsonOptions);
            return propertyResult;
        }

        // Agent object actions need the explicit kind. Any other kind with planJson, including no
        // kind at all, falls through to virtual input.
        if (IsAgentObjectAction(plan.OperationKind))
        {
            if (!TryResolveAgentObjectActionPlan(plan.PlanJson, out var actionPlan, out var actionError))
            {
                await AgentDiagnosticsOperationAudit.CompleteFailureAsync(_operationAudit, run, "Live agent object plan was invalid.", actionError!, cancellationToken).ConfigureAwait(false);
                return TaskResult(false, plan, navigation, route, actionError, "invalid-agent-object-plan");
            }

            var actions = await ExecuteAgentObjectActionPlanAsync(actionPlan!, route, cancellationToken).ConfigureAwait(false);
            await CompleteAgentObjectActionAuditAsync(run, actions, cancellationToken).ConfigureAwait(false);
            return TaskResult(actions.Succeeded, plan, navigation, route, actions.Error, actions.Succeeded ? null : "agent-object-action-failed");
        }

        // planJson is read as a virtual input sequence; a parse failure closes the audit run with
        // the parser's error.
        if (!TryResolvePlanSequence(plan.PlanJson, out var sequence, out var sequenceError))
        {
            await AgentDiagnosticsOperationAudit.CompleteFailureAsync(_operationAudit, run, "Virtual input plan was invalid.", sequenceError!, cancellationToken).ConfigureAwait(false);
            return TaskResult(false, plan, navigation, route, sequenceError, "invalid-plan-json");
        }

        // The WebView is prepared and the controls are read directly before validation, so the
        // plan is checked against the page as it stands just before input plays.
        await PrepareWebViewForInputAsync(cancellationToken).ConfigureAwait(false);
        var currentMap = await ReadCurrentControlsForPlanAsync(route, maxControls, cancellationToken).ConfigureAwait(false);
        // Validation covers only the targets the plan points at; no input runs unless every one of
        // them is found.
        var validation = ValidateVirtualInputPlan(currentMap, task, plan.Confidence, sequence!);
        if (!validation.Succeeded)
        {
            await AgentDiagnosticsOperationAudit.CompleteFailureAsync(_operationAudit, run, "Virtual input plan did not match the page.", validation.Error!, cancellationToken).ConfigureAwait(false);
            return TaskResult(false, plan, navigation, route, validation.Error, validation.ErrorCode);
        }

        // The visual, duration and delay arguments and the operation metadata are applied to the
        // validated sequence. The resulting request is both the one executed and the one audited.
        var request = ApplyExecutionDefaults(sequence!, visual, visualDurationMs, defaultDelayMs, operation);
        var input = await _virtualInput.ExecuteSequenceAsync(request, cancellationToken).ConfigureAwait(false);
        await AgentDiagnosticsOperationAudit.CompleteSequenceAsync(_operationAudit, run, request, input, "agent://diagnostics/input/sequence", cancellationToken).ConfigureAwait(false);
        var inputResult = TaskResult(input.Succeeded, plan, navigation, route, input.Error, input.Succeeded ? null : "virtual-input-failed");
        // Only a compact form of the input result is returned, under "virtualInput".
        inputResult["virtualInput"] = JsonSerializer.SerializeToNode(CompactVirtualInputResult(input), JsonOptions);
        return inputResult;
    }

    /// <summary>
    /// Every exit of the task returns this shape. Absent values stay as keys holding null, so
    /// callers read the same fields on success and failure.
    /// </summary>
    private static JsonObject TaskResult(bool succeeded, OperatorPlanArguments? plan, OperatorNavigationResult? navigation, string? currentRoute, string? error, string? errorCode) => new()
    {
        ["succeeded"] = succeeded,
        ["operationKind"] = plan?.OperationKind,
        ["targetRoute"] = plan?.TargetRoute,
        ["currentRoute"] = currentRoute,
        ["navigation"] = navigation is null ? null : JsonSerializer.SerializeToNode(navigation, JsonOptions),
        ["error"] = error,
        ["errorCode"] = errorCode,
    };

    /// <summary>
    /// Example: "Agent-Object-Action" becomes "AgentObjectAction" and matches case-insensitively. A
    /// null kind never matches, since the comparison then has null on one side.
    /// </summary>
    private static bool IsKind(string? operationKind, string kind)
        => string.Equals(NormalizeBlank(operationKind)?.Replace("-", string.Empty), kind, StringComparison.OrdinalIgnoreCase);

    private static bool IsPropertyMutation(string? operationKind) => IsKind(operationKind, DiagnosticsUiOperationKinds.PropertyMutation);

    private static bool IsAgentObjectAction(string? operationKind) => IsKind(operationKind, DiagnosticsUiOperationKinds.AgentObjectAction);

    /// <summary>
    /// Both "navigate" and "navigation" count as a navigation-only request.
    /// </summary>
    private static bool IsExplicitNavigationOnly(string? operationKind)
        => IsKind(operationKind, DiagnosticsUiOperationKinds.Navigate) || IsKind(operationKind, "navigation");

    /// <summary>A plan the operator can execute: property, virtual input or agent object work.</summary>
    private static bool IsStructuredPlanOperation(string? operationKind)
        => IsPropertyMutation(operationKind) || IsAgentObjectAction(operationKind) || IsKind(operationKind, DiagnosticsUiOperationKinds.VirtualInput);

    /// <summary>
    /// Any JSON counts as a plan regardless of kind. A navigate kind counts only when a target
    /// route is also present.
    /// </summary>
    private static bool HasAnyStructuredPlan(OperatorPlanArguments plan)
        => plan.PlanJson is not null || plan.PropertyJson is not null || (IsExplicitNavigationOnly(plan.OperationKind) && plan.TargetRoute is not null);

    /// <summary>A property-schema planner answered with another operation kind.</summary>
    private static bool ViolatesPropertyMutationOnlyContract(DiagnosticsUiPlanCompletion? completion)
        => completion is not null && NormalizeBlank(completion.OperationKind) is { } kind && !IsPropertyMutation(kind);

    /// <summary>
    /// A refresh is needed when a route is open, the kind is not navigate and no planJson exists.
    /// With allowPropertyMutation, propertyJson also satisfies the plan; without it, only planJson
    /// does. Example: propertyJson set, planJson null and allowPropertyMutation false gives true.
    /// </summary>
    private static bool NeedsPostNavigationExecutablePlanRefresh(OperatorPlanArguments plan, string? route, bool allowPropertyMutation)
        => route is not null && !IsExplicitNavigationOnly(plan.OperationKind)
           && plan.PlanJson is null && (!allowPropertyMutation || plan.PropertyJson is null);

    private Task<OperatorPlanArguments> CompletePlanFromCurrentControlsAsync(string task, string route, InteractionMapResult currentMap, OperatorPlanArguments plan, CancellationToken cancellationToken)
        => RefreshPlanFromCurrentControlsAsync(plan, route, cancellationToken, task, currentMap);

    /// <summary>
    /// forceByDefault is passed as forceRefresh and forceCurrentPageDescriptors as
    /// allowPropertyMutation.
    /// </summary>
    private Task<OperatorPlanArguments> CompletePlannerFromCurrentPageRepairAsync(string task, string route, OperatorPlanArguments seed, int maxControls, CancellationToken cancellationToken,
        bool forceByDefault = false, bool forceCurrentPageDescriptors = false)
        => CompletePlanFromCurrentPageIfNeededAsync(task, route, seed, maxControls, cancellationToken, allowPropertyMutation: forceCurrentPageDescriptors, forceRefresh: forceByDefault);

    private Task<OperatorPlanArguments> CompletePlanFromModelIfNeededAsync(string task, InteractionMapResult routeMap, InteractionMapResult routeIndexMap, OperatorPlanArguments seed, CancellationToken cancellationToken)
        => CompletePlanWithRouteCatalogAsync(task, seed, routeMap, routeIndexMap, cancellationToken);

    /// <summary>
    /// The confidence argument replaces the plan's own before the schema completion runs.
    /// </summary>
    private Task<ComponentPropertyPlanCompletion> CompletePropertyJsonFromLiveSchemaAsync(string task, string? route, double? confidence, OperatorPlanArguments plan, CancellationToken cancellationToken, string source,
        SxComponentPropertyMutationResult? schemaHint = null, bool forceModelReview = false)
        => CompletePropertyPlanWithSchemaAsync(task, route, schemaHint, plan with { Confidence = confidence }, source, forceModelReview, cancellationToken);

    /// <summary>Adds the dead-end evidence to the plan's diagnostic gaps, so the next planner round sees it.</summary>
    private static OperatorPlanArguments MergePlannerReferences(OperatorPlanArguments seed, string evidenceJson, int maxControls)
    {
        // Existing gaps are deep-cloned because a JsonNode can belong to only one parent. At most
        // maxControls of them, clamped to 1..240, are kept, and the new evidence is always
        // appended last. Example: 300 gaps with maxControls 160 keep the first 160 plus the
        // evidence. A gaps value that is not a JSON array is dropped.
        var gaps = new JsonArray();
        if (TryParseJsonNode(seed.DiagnosticGapsJson) is JsonArray existing)
        {
            foreach (var gap in existing.Take(Math.Clamp(maxControls, 1, 240)))
                gaps.Add(gap?.DeepClone());
        }

        gaps.Add(TryParseJsonNode(evidenceJson));
        return seed with { DiagnosticGapsJson = gaps.ToJsonString(JsonOptions) };
    }

    /// <summary>
    /// Records what the page offered when a virtual input plan hit a dead end: the requested and
    /// current routes, the error, and at most 80 controls with includeGlobal off.
    /// MergePlannerReferences appends this as the new evidence.
    /// </summary>
    private static string BuildVirtualInputDeadEndCurrentPageEvidenceJson(string route, InteractionMapResult currentMap, string error)
        => JsonSerializer.Serialize(new
        {
            kind = "virtual-input-dead-end",
            route,
            currentRoute = currentMap.Page?.Route,
            error,
            controls = CompactControlsForPlanning(currentMap.Controls ?? [], 80, includeGlobal: false),
        }, JsonOptions);

    /// <summary>
    /// Serialized as a one-element array, the shape of a gaps list. It records why the first route
    /// completion was judged weak, including whether its route is among the known static pages.
    /// </summary>
    private static string BuildInitialRouteRetryGapsJson(DiagnosticsUiPlanCompletion? completion, InteractionMapResult routeMap, InteractionMapResult routeIndexMap)
        => JsonSerializer.Serialize(new[]
        {
            new
            {
                kind = "initial-route-completion-weak",
                operationKind = completion?.OperationKind,
                targetRoute = completion?.TargetRoute,
                confidence = completion?.Confidence,
                routeKnown = RouteIsKnown(completion?.TargetRoute, routeMap, routeIndexMap),
            },
        }, JsonOptions);

    /// <summary>
    /// A route is known when RoutesEqual matches it to a static page of either map. A route that
    /// does not normalize is never known.
    /// </summary>
    private static bool RouteIsKnown(string? route, InteractionMapResult routeMap, InteractionMapResult routeIndexMap)
        => NormalizeRoute(route) is { } normalized
           && (routeMap.StaticPages ?? []).Concat(routeIndexMap.StaticPages ?? []).Any(page => RoutesEqual(page.Route, normalized));

    /// <summary>The first route completion is retried when it is missing, unsure, or names no known route.</summary>
    private static bool ShouldRetryInitialRouteCompletion(DiagnosticsUiPlanCompletion? completion, InteractionMapResult routeMap, InteractionMapResult routeIndexMap)
        => ShouldEscalatePlanCompletion(completion)
           || (NormalizeRoute(completion!.TargetRoute) is not null && !RouteIsKnown(completion.TargetRoute, routeMap, routeIndexMap)
               && ((routeMap.StaticPages?.Count ?? 0) + (routeIndexMap.StaticPages?.Count ?? 0)) > 0);

    /// <summary>
    /// A retry wins outright only when it would not itself need retrying; otherwise
    /// SelectPlanCompletion chooses. A retry naming an unknown route still passes when both maps
    /// list no static pages, because then no route can be checked.
    /// </summary>
    private static DiagnosticsUiPlanCompletion? SelectInitialRouteCompletion(DiagnosticsUiPlanCompletion? completion, DiagnosticsUiPlanCompletion? retry, InteractionMapResult routeMap, InteractionMapResult routeIndexMap)
        => retry is not null && !ShouldRetryInitialRouteCompletion(retry, routeMap, routeIndexMap) ? retry : SelectPlanCompletion(completion, retry);

    /// <summary>
    /// The escalated answer is taken outright only when it stays a property mutation, or names no
    /// kind, and carries non-blank propertyJson; otherwise SelectPlanCompletion chooses.
    /// </summary>
    private static DiagnosticsUiPlanCompletion? SelectPropertySchemaCompletion(DiagnosticsUiPlanCompletion? current, DiagnosticsUiPlanCompletion? escalated)
        => escalated is not null && !ViolatesPropertyMutationOnlyContract(escalated) && NormalizeBlank(escalated.PropertyJson) is not null
            ? escalated
            : SelectPlanCompletion(current, escalated);

    /// <summary>Every pointed-at objectId or selector of the plan must be a control the page shows now.</summary>
    private static VirtualInputPlanValidation ValidateVirtualInputPlan(InteractionMapResult currentMap, string task, double? confidence, VirtualInputSequenceRequest sequence)
    {
        // An empty sequence and unreadable page controls each fail with their own error code
        // before any target is checked.
        if (sequence.Actions.Count == 0)
            return new VirtualInputPlanValidation(false, "empty-plan", "The virtual input plan has no actions.");
        if (!currentMap.Succeeded)
            return new VirtualInputPlanValidation(false, "current-controls-unavailable", currentMap.Error ?? "Could not read current-page diagnostics controls.");

        var controls = FlattenControls(currentMap);
        // Target, From and To of every action are all checked, and null ones are skipped. Only
        // selector and object kinds are looked up, so other target kinds pass without a lookup.
        // The first target not found fails the whole plan.
        foreach (var target in sequence.Actions.SelectMany(action => new[] { action.Target, action.From, action.To }).OfType<VirtualInputTarget>())
        {
            var kind = target.KindOrDefault();
            if ((kind is "selector" or "object") && FindControlForTarget(target, controls) is null)
                return new VirtualInputPlanValidation(false, "target-not-on-page", $"No current-page control has {kind} '{target.Selector ?? target.ObjectId}'.");
        }

        return new VirtualInputPlanValidation(true);
    }

    /// <summary>
    /// Three shapes are accepted: a bare array of actions, an object with an "actions" array, or a
    /// single action object. Blank input, any other shape, or a result with no actions throws
    /// InvalidOperationException; malformed JSON makes JsonNode.Parse throw JsonException.
    /// </summary>
    private static VirtualInputSequenceRequest ResolvePlanSequence(string? planJson)
    {
        var node = JsonNode.Parse(NormalizeBlank(planJson) ?? throw new InvalidOperationException("planJson is required for virtualInput."));
        var sequence = node switch
        {
            JsonArray actions => new VirtualInputSequenceRequest(actions.Deserialize<List<VirtualInputActionRequest>>(JsonOptions) ?? []),
            JsonObject obj when obj["actions"] is JsonArray => obj.Deserialize<VirtualInputSequenceRequest>(JsonOptions),
            JsonObject obj => new VirtualInputSequenceRequest([obj.Deserialize<VirtualInputActionRequest>(JsonOptions)!]),
            _ => null,
        };
        return sequence is { Actions.Count: > 0 } ? sequence : throw new InvalidOperationException("planJson holds no virtual input actions.");
    }

    private static AgentObjectActionExecutionResult AgentObjectActionExecutionFailed(AgentObjectActionPlan plan, string error) => new(false, [], error);

    /// <summary>The exact (case-insensitive) name, preferring an object of the route.</summary>
    private static BrinoRexAgentObjectDescriptor? SelectExactAgentObjectForRoute(IReadOnlyList<BrinoRexAgentObjectDescriptor> objects, string objectQuery, string? route)
        => objects.Where(candidate => string.Equals(candidate.Name, objectQuery, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => AgentObjectAppliesToRoute(candidate, route))
            .FirstOrDefault();

    /// <summary>An object applies to a route when it names that route, or names none.</summary>
    private static bool AgentObjectAppliesToRoute(BrinoRexAgentObjectDescriptor agentObject, string? route)
        => NormalizeRoute(agentObject.Route) is not { } objectRoute || (route is not null && RoutesEqual(objectRoute, route));

    /// <summary>
    /// Returns null when the member may run, otherwise the refusal text. Only members of kind
    /// "action" pass, and any that needs permission or has High risk or above is refused.
    /// </summary>
    private static string? ValidateAgentObjectActionMember(BrinoRexAgentObjectDescriptor agentObject, BrinoRexAgentObjectMemberDescriptor member)
    {
        if (!string.Equals(member.Kind, "action", StringComparison.OrdinalIgnoreCase))
            return $"{agentObject.Name}.{member.Name} is a {member.Kind}, not an action.";
        if (member.RequiresPermission || member.Risk >= BrinoRexToolRiskLevel.High)
            return $"{agentObject.Name}.{member.Name} needs the user's permission and cannot run from the UI operator.";
        return null;
    }

    /// <summary>The component playgrounds (live property surfaces) of a route, or of every route.</summary>
    private object[] CompactComponentPlaygrounds(string? route)
        => (_componentPropertyMutations?.Current() ?? [])
            .Where(entry => NormalizeRoute(route) is not { } normalized || RoutesEqual(entry.Route, normalized))
            .Take(12)
            .Select(entry => (object)new { componentName = entry.ComponentName, route = entry.Route, properties = CompactPropertyDescriptors(entry.Describe()) })
            .ToArray();

    /// <summary>
    /// Caps the payload at 80 properties, and at 40 options per property.
    /// </summary>
    private static object[] CompactPropertyDescriptors(IReadOnlyList<SxComponentPropertyMutationDescriptor> properties)
        => properties.Take(80)
            .Select(property => (object)new
            {
                id = property.Id,
                label = property.Label,
                type = property.Type,
                currentValue = property.CurrentValue,
                options = property.Options.Take(40).ToArray(),
                readOnly = property.IsReadOnly,
                disabled = property.IsDisabled,
            })
            .ToArray();

    /// <summary>
    /// The tri-state succeeded picks the event suffix: null gives "started", true gives "succeeded"
    /// and false gives "failed". Only failure is logged at warning level.
    /// </summary>
    private void AppendPropertyPlanRepairTrace(string task, string? route, string reason, OperatorPlanArguments plan, SxComponentPropertyMutationResult? schema, bool? succeeded, string? error = null)
        => AppendOperatorTrace(task, route, "diagnostics-property-plan-repair." + (succeeded switch { null => "started", true => "succeeded", false => "failed" }),
            succeeded == false ? "warning" : "info", new JsonObject
            {
                ["reason"] = reason,
                ["operationKind"] = plan.OperationKind,
                ["componentName"] = schema?.ComponentName,
                ["propertyCount"] = schema?.Properties.Count,
                ["error"] = error,
            });

    /// <summary>
    /// A schema with at least one property is traced as "read" at info level. A null schema or an
    /// empty one is "missing" at warning level, because the lifted comparison with a null count is
    /// false.
    /// </summary>
    private void AppendPropertySchemaTrace(string task, string? route, SxComponentPropertyMutationResult? schema, int attempts, double elapsedMs)
        => AppendOperatorTrace(task, route, schema?.Properties.Count > 0 ? "diagnostics-property-schema.read" : "diagnostics-property-schema.missing",
            schema?.Properties.Count > 0 ? "info" : "warning", new JsonObject
            {
                ["componentName"] = schema?.ComponentName,
                ["propertyCount"] = schema?.Properties.Count,
                ["attempts"] = attempts,
                ["elapsedMs"] = elapsedMs,
            });

    /// <summary>
    /// The route is written into facts before the entry is built, so the request's fact data and
    /// the advisory's own deep copy both carry it. A null advisory log skips the append.
    /// </summary>
    private void AppendOperatorTrace(string task, string? route, string kind, string severity, JsonObject facts)
    {
        facts["route"] = NormalizeRoute(route);
        try
        {
            _advisoryLog?.Append(new DiagnosticsAdvisoryAppendRequest(null, DiagnosticsUiOperatorDomain, UserRequest: Truncate(task, 240), FactData: facts,
                Advisories: [new DiagnosticsAdvisoryEntry(null, null, kind, severity, "diagnostics-planning", "assistant-submit", null, null, NormalizeRoute(route), null, null, kind, null, null, null, facts.DeepClone().AsObject())]));
        }
        catch (Exception)
        {
            // Tracing must never change the operator's decision.
        }
    }

    private sealed partial record StructuredPlanReplanResult
    {
        /// <summary>
        /// Chains to the record's (plan, route) constructor, then fills the map and validation init
        /// properties, which stay null when that constructor is used directly.
        /// </summary>
        public StructuredPlanReplanResult(OperatorPlanArguments plan, string route, InteractionMapResult currentMap, VirtualInputPlanValidation validation)
            : this(plan, route)
        {
            CurrentMap = currentMap;
            Validation = validation;
        }

        public InteractionMapResult? CurrentMap { get; init; }
        public VirtualInputPlanValidation? Validation { get; init; }
    }

    private sealed partial record VirtualInputPlanRepairResult
    {
        /// <summary>
        /// Builds a successful navigation result for the current page, with the map's page route as
        /// the current route and "current-page" as its reason, and keeps SourceOverride as Source.
        /// </summary>
        public VirtualInputPlanRepairResult(OperatorPlanArguments plan, string route, InteractionMapResult currentMap, VirtualInputSequenceRequest sequence,
            VirtualInputPlanValidation validation, string? SourceOverride = null, bool PlannerStartedFromDeterministic = false)
            : this(plan, route, new OperatorNavigationResult(true, route, currentMap.Page?.Route, null, true, "current-page"), sequence, currentMap)
        {
            Validation = validation;
            Source = SourceOverride;
        }

        public VirtualInputPlanValidation? Validation { get; init; }
        public string? Source { get; init; }
    }
}
