/*
 * Asks a chat model for one diagnostics UI plan and turns its reply into a
 * DiagnosticsUiPlanCompletion. TryCompleteDiagnosticsUiPlanAsync picks provider, model, route
 * policy and route session from the context's plannerOverride, falling back to the constructor
 * values. It resolves a chat backend through the factory and streams a single turn with the fixed
 * system prompt. Parse then reads the reply as JSON. Each outcome is reported to the model router,
 * when one is given, and recorded by Trace in the advisory log. A blank task, a missing chat
 * backend, an unparseable reply or a non-cancellation exception all yield null, while cancellation
 * propagates to the caller.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Asks a chat model for the diagnostics UI operator's plan: it is sent the task and the planning
/// context (route catalog, current-page controls, property schema …) and answers one JSON object
/// with the operation kind, target route and the planJson/propertyJson to execute.
/// </summary>
internal sealed class ModelDiagnosticsUiPlanCompleter : IDiagnosticsUiPlanCompleter
{
    private readonly IAgentBackendFactory _backendFactory;
    private readonly IBrinoRexAgentPermissionPolicy? _permissionPolicy;
    private readonly string? _preferredProviderId;
    private readonly string? _preferredModelId;
    private readonly BrinoRexRoutePolicy _routePolicy;
    /// <summary>
    /// Used both as the surface of the prepared turn and as the advisory log session id, whatever
    /// route session the override names.
    /// </summary>
    private readonly string _executionSurface;
    private readonly IDiagnosticsAdvisoryLogService? _advisoryLog;
    private readonly IBrinoRexModelRouter? _modelRouter;
    private readonly IAiConfigService? _aiConfigService;

    public ModelDiagnosticsUiPlanCompleter(
        IAgentBackendFactory backendFactory,
        IBrinoRexAgentPermissionPolicy? permissionPolicy = null,
        string? preferredProviderId = null,
        string? preferredModelId = null,
        BrinoRexRoutePolicy routePolicy = BrinoRexRoutePolicy.Balanced,
        string? executionSurface = null,
        IDiagnosticsAdvisoryLogService? advisoryLog = null,
        IBrinoRexModelRouter? modelRouter = null,
        IAiConfigService? aiConfigService = null)
    {
        _backendFactory = backendFactory ?? throw new ArgumentNullException(nameof(backendFactory));
        _permissionPolicy = permissionPolicy;
        // Blank turns whitespace-only settings into null, so the ?? fallback chains in
        // TryCompleteDiagnosticsUiPlanAsync pass over them instead of sending an empty id.
        _preferredProviderId = Blank(preferredProviderId);
        _preferredModelId = Blank(preferredModelId);
        _routePolicy = routePolicy;
        _executionSurface = Blank(executionSurface) ?? DiagnosticsUiOperatorAssistantSurface.RouteSessionId;
        _advisoryLog = advisoryLog;
        _modelRouter = modelRouter;
        _aiConfigService = aiConfigService;
    }

    public async Task<DiagnosticsUiPlanCompletion?> TryCompleteDiagnosticsUiPlanAsync(string task, JsonObject planningContext, CancellationToken cancellationToken = default)
    {
        // A blank task returns before any backend is resolved, and nothing is traced for it.
        if (string.IsNullOrWhiteSpace(task))
        {
            return null;
        }

        // The operator's planner override (the model the user asked for) wins over the defaults.
        var plannerOverride = planningContext["plannerOverride"] as JsonObject;
        // Example: an override without providerId, no preferred provider and a config service
        // falls through to its PrimaryProviderId; with no config service the provider id stays
        // null and the factory decides.
        var providerId = Read(plannerOverride, "providerId") ?? _preferredProviderId ?? _aiConfigService?.PrimaryProviderId;
        var modelId = Read(plannerOverride, "modelId") ?? _preferredModelId;
        // A missing or unrecognised routePolicy string fails TryParse, so the constructor's policy
        // is used.
        var routePolicy = Enum.TryParse<BrinoRexRoutePolicy>(Read(plannerOverride, "routePolicy"), ignoreCase: true, out var requested) ? requested : _routePolicy;
        // This session id only steers backend resolution; the turn itself is still built on
        // _executionSurface.
        var routeSessionId = Read(plannerOverride, "routeSessionId") ?? _executionSurface;

        var tools = new BrinoRexToolRegistry();
        // A fresh registry serves as both tool registry and executor for the harness, with no
        // permission broker and only the optional policy.
        var dispatcher = new DefaultBrinoRexToolDispatcher(tools, tools, permissionBroker: null, permissionPolicy: _permissionPolicy);
        var resolution = _backendFactory.ResolveBackendWithDiagnostics(providerId, routePolicy, routeSessionId, preferredModelId: modelId);
        var selection = resolution.Selection;
        // Only a selection flagged as a chat backend gets a harness; any other selection leaves
        // harness null and ends the call.
        var harness = selection is { IsChatBackend: true } ? _backendFactory.CreateChatHarnessForProvider(selection.ProviderId, dispatcher, selection.ModelId) : null;
        if (harness is null)
        {
            Trace(task, planningContext, null, "No chat backend is available for diagnostics UI planning.");
            return null;
        }

        // Taken before the turn starts, so the latency reported on success covers streaming and
        // parsing.
        var started = Stopwatch.GetTimestamp();
        try
        {
            var message = new BrinoRexAgentMessage(BrinoRexAgentRole.User, $"Task: {task.Trim()}\nPlanning context:\n{planningContext.ToJsonString()}");
            // Here harness is non-null, which happens only when selection matched the pattern, so
            // selection is non-null.
            var input = selection!.ApplyTo(new BrinoRexAgentTurnInput(_executionSurface, message));
            var turn = new BrinoRexPreparedAgentTurn(input.TurnId, input, SystemPrompt, [message], []);
            var deltas = new StringBuilder();
            string? completed = null;
            // Text deltas are gathered as they arrive, and the last completed message with content
            // replaces any earlier one.
            await foreach (var evt in harness.RunAsync(turn, cancellationToken).WithCancellation(cancellationToken))
            {
                if (evt is BrinoRexAgentTextDeltaEvent delta)
                    deltas.Append(delta.Delta);
                else if (evt is BrinoRexAgentMessageCompletedEvent done && !string.IsNullOrWhiteSpace(done.Message.Content))
                    completed = done.Message.Content;
            }

            // The completed message is preferred; the joined deltas are used only when no
            // completed message had content.
            var raw = string.IsNullOrWhiteSpace(completed) ? deltas.ToString() : completed;
            var completion = Parse(raw);
            if (completion is null)
            {
                await DiagnosticsUiPlannerModelRouting.ReportFailureAsync(_modelRouter, selection, "The model did not return a parseable diagnostics UI plan.", raw).ConfigureAwait(false);
            }
            else
            {
                // Elapsed time is truncated to whole milliseconds, e.g. 1234.9 ms is reported as
                // 1234.
                DiagnosticsUiPlannerModelRouting.ReportSuccess(_modelRouter, selection, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }

            Trace(task, planningContext, completion, completion is null ? "The model did not return a parseable diagnostics UI plan." : null);
            return completion;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception type name goes to the router as the detail, in place of the raw reply
            // sent for parse failures.
            await DiagnosticsUiPlannerModelRouting.ReportFailureAsync(_modelRouter, selection, ex.Message, ex.GetType().Name).ConfigureAwait(false);
            Trace(task, planningContext, null, ex.Message);
            return null;
        }
    }

    private const string SystemPrompt = """
You plan one operation of an app-owned UI operator. You are sent the user's task and a planning context: the route
catalog, the current page's controls (objectId, selector, role, name, actions), component property schemas and live
agent objects. Answer with exactly one JSON object and nothing else:
{"operationKind":"navigate|virtualInput|propertyMutation|agentObjectAction","targetRoute":"/route","planJson":"…","propertyJson":"…","requestCoverage":"…","confidence":0.0,"notes":"…","diagnosticGaps":"…"}
planJson is a virtual input sequence {"actions":[{"type":"click|type|key|…","target":{"selector":"…"} or {"objectId":"…"},"text":"…"}]}
or, for agentObjectAction, {"actions":[{"objectQuery":"…","memberName":"…","arguments":{}}]}; propertyJson maps property ids to values.
Use only routes, selectors, objectIds, property ids and options that the context lists. Give confidence below 0.45 when unsure.
""";

    /// <summary>The first JSON object in the reply; the plan parts may come as JSON text or as JSON.</summary>
    private static DiagnosticsUiPlanCompletion? Parse(string? raw)
    {
        // The slice runs from the first '{' to the last '}', so prose around one object is
        // dropped. A reply holding two separate objects spans both, fails to parse and returns
        // null.
        var start = raw?.IndexOf('{') ?? -1;
        var end = raw?.LastIndexOf('}') ?? -1;
        if (start < 0 || end <= start)
            return null;

        JsonObject? reply;
        try { reply = JsonNode.Parse(raw![start..(end + 1)]) as JsonObject; }
        catch (JsonException) { return null; }
        if (reply is null)
            return null;

        // The Json-suffixed names are accepted as alternates for requestCoverage and
        // diagnosticGaps. A confidence that is not a JSON number stays null.
        var completion = new DiagnosticsUiPlanCompletion(
            Text(reply, "operationKind"),
            Text(reply, "targetRoute"),
            Text(reply, "propertyJson"),
            Text(reply, "planJson"),
            Text(reply, "requestCoverage") ?? Text(reply, "requestCoverageJson"),
            reply["confidence"] is JsonValue value && value.TryGetValue<double>(out var confidence) ? confidence : null,
            Text(reply, "notes"),
            Text(reply, "diagnosticGaps") ?? Text(reply, "diagnosticGapsJson"));
        // A reply naming none of the four plan fields, e.g. {"notes":"unsure"}, counts as no plan.
        return completion.OperationKind is null && completion.TargetRoute is null && completion.PlanJson is null && completion.PropertyJson is null
            ? null
            : completion;
    }

    /// <summary>
    /// String values are trimmed and blanked. Any other node is kept as its JSON text, so planJson
    /// sent as an object, or a numeric confidence read here, becomes a string. A JSON null yields
    /// null.
    /// </summary>
    private static string? Text(JsonObject reply, string name) => reply[name] switch
    {
        null => null,
        JsonValue value when value.TryGetValue<string>(out var text) => Blank(text),
        JsonNode node => node.ToJsonString(),
    };

    /// <summary>
    /// Only string values are read; a number or object under the name yields null, as does a
    /// missing source.
    /// </summary>
    private static string? Read(JsonObject? source, string name) => source?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? Blank(text) : null;

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void Trace(string task, JsonObject planningContext, DiagnosticsUiPlanCompletion? completion, string? error)
    {
        try
        {
            // The task is cut to its first 240 characters. The facts note only whether plan and
            // property JSON were present, not their content.
            _advisoryLog?.Append(new DiagnosticsAdvisoryAppendRequest(
                RunId: null,
                Source: "diagnostics-ui-plan-completer",
                SessionId: _executionSurface,
                UserRequest: task.Length > 240 ? task[..240] : task,
                FactData: new JsonObject
                {
                    ["planningSource"] = Read(planningContext, "source"),
                    ["operationKind"] = completion?.OperationKind,
                    ["targetRoute"] = completion?.TargetRoute,
                    ["hasPlanJson"] = completion?.PlanJson is not null,
                    ["hasPropertyJson"] = completion?.PropertyJson is not null,
                    ["confidence"] = completion?.Confidence,
                    ["error"] = error,
                }));
        }
        catch (Exception)
        {
            // Planning traces must never change the operator's decision.
        }
    }
}
