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
/// Completes a diagnostics UI plan with a chat model: the user's task and the operator's planning
/// context (routes, live schema, earlier gaps) go to the routed chat backend as one message without
/// history or tools; its single JSON object answer becomes a <see cref="DiagnosticsUiPlanCompletion"/>.
/// The outcome is reported to the model router and traced in the advisory log.
/// </summary>
internal sealed class ModelDiagnosticsUiPlanCompleter : IDiagnosticsUiPlanCompleter
{
    private const string ParseFailure = "The model did not return a parseable diagnostics UI plan.";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IAgentBackendFactory? _backendFactory;
    private readonly IBrinoRexAgentPermissionPolicy? _permissionPolicy;
    private readonly string? _preferredProviderId;
    private readonly string? _preferredModelId;
    private readonly BrinoRexRoutePolicy _routePolicy;
    private readonly string _executionSurface;
    private readonly IDiagnosticsAdvisoryLogService? _advisoryLog;
    private readonly IBrinoRexModelRouter? _modelRouter;
    private readonly IAiConfigService? _aiConfigService;

    public ModelDiagnosticsUiPlanCompleter(
        IAgentBackendFactory? backendFactory,
        IBrinoRexAgentPermissionPolicy? permissionPolicy = null,
        string? preferredProviderId = null,
        string? preferredModelId = null,
        BrinoRexRoutePolicy routePolicy = BrinoRexRoutePolicy.Balanced,
        string? executionSurface = null,
        IDiagnosticsAdvisoryLogService? advisoryLog = null,
        IBrinoRexModelRouter? modelRouter = null,
        IAiConfigService? aiConfigService = null)
    {
        _backendFactory = backendFactory;
        _permissionPolicy = permissionPolicy;
        _preferredProviderId = string.IsNullOrWhiteSpace(preferredProviderId) ? null : preferredProviderId.Trim();
        _preferredModelId = string.IsNullOrWhiteSpace(preferredModelId) ? null : preferredModelId.Trim();
        _routePolicy = routePolicy;
        _executionSurface = string.IsNullOrWhiteSpace(executionSurface) ? "diagnostics-ui-operator" : executionSurface.Trim();
        _advisoryLog = advisoryLog;
        _modelRouter = modelRouter;
        _aiConfigService = aiConfigService;
    }

    public async Task<DiagnosticsUiPlanCompletion?> TryCompleteDiagnosticsUiPlanAsync(
        string task,
        JsonObject planningContext,
        CancellationToken cancellationToken = default)
    {
        if (_backendFactory is null || string.IsNullOrWhiteSpace(task))
            return null;

        // Provider settings that load on first use are loaded before the backend is resolved.
        if (_aiConfigService is IInitializableAiConfigService initializable)
            await initializable.InitializeAsync().ConfigureAwait(false);

        var startedTimestamp = Stopwatch.GetTimestamp();
        AgentBackendResolution? resolution = null;
        string? rawResponse = null;
        try
        {
            resolution = _backendFactory.ResolveBackendWithDiagnostics(_preferredProviderId, _routePolicy, _executionSurface, preferredModelId: _preferredModelId);
            var selection = resolution.Selection;
            var registry = new BrinoRexToolRegistry();
            var dispatcher = new DefaultBrinoRexToolDispatcher(registry, registry, permissionBroker: null, permissionPolicy: _permissionPolicy);
            var harness = selection is { IsChatBackend: true }
                ? _backendFactory.CreateChatHarnessForProvider(selection.ProviderId, dispatcher, selection.ModelId)
                : null;
            if (harness is null)
            {
                Trace(task, planningContext, resolution, null, null, "No chat backend is available for diagnostics UI planning.");
                return null;
            }

            var turnId = "diagnostics-ui-plan-" + Guid.NewGuid().ToString("N");
            var userMessage = new BrinoRexAgentMessage(
                BrinoRexAgentRole.User,
                JsonSerializer.Serialize(new JsonObject { ["task"] = task, ["planningContext"] = planningContext.DeepClone() }, JsonOptions));
            var input = new BrinoRexAgentTurnInput(_executionSurface, userMessage)
            {
                TurnId = turnId,
                ContextOptions = new BrinoRexContextAssemblyOptions { IncludeToolSchemas = false, MaxHistoryMessages = 0 },
            };
            if (selection is not null)
                input = selection.ApplyTo(input);

            var deltas = new StringBuilder();
            string? completed = null;
            await foreach (var evt in harness.RunAsync(new BrinoRexPreparedAgentTurn(turnId, input, SystemPrompt, [userMessage], []), cancellationToken).ConfigureAwait(false))
            {
                if (evt is BrinoRexAgentTextDeltaEvent delta)
                    deltas.Append(delta.Delta);
                else if (evt is BrinoRexAgentMessageCompletedEvent { Message.Content: { Length: > 0 } content } && !string.IsNullOrWhiteSpace(content))
                    completed = content;
            }

            rawResponse = completed ?? deltas.ToString();
            var completion = Parse(rawResponse);
            if (completion is null)
                await DiagnosticsUiPlannerModelRouting.ReportFailureAsync(_modelRouter, selection, ParseFailure, rawResponse).ConfigureAwait(false);
            else
                DiagnosticsUiPlannerModelRouting.ReportSuccess(_modelRouter, selection, (long)Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds);
            Trace(task, planningContext, resolution, completion, rawResponse, completion is null ? ParseFailure : null);
            return completion;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await DiagnosticsUiPlannerModelRouting.ReportFailureAsync(_modelRouter, resolution?.Selection, ex.Message, ex.GetType().Name).ConfigureAwait(false);
            Trace(task, planningContext, resolution, null, rawResponse, ex.Message);
            return null;
        }
    }

    private const string SystemPrompt =
"""
You complete plans for an app-owned UI operator. The user message is JSON: the user's task and a planningContext built from live diagnostics (routes, interaction maps, component property schemas, agent objects, earlier gaps and the channels it allows).
Use only routes, descriptor ids, option values, object ids and selectors that appear in planningContext; never invent them, and never choose a channel planningContext forbids.
Return only one JSON object, with no Markdown:
{"operationKind":"navigate|virtualInput|propertyMutation|agentObjectAction|none","targetRoute":"/route or null","propertyJson":{},"planJson":{},"requestCoverage":[{"request":"part of the task","covered":true,"by":"descriptor id, action or route"}],"confidence":0.0,"notes":"short","diagnosticGaps":[]}
propertyJson maps descriptor ids to values (propertyMutation); planJson is a virtual input sequence or agent object action (virtualInput, agentObjectAction). Leave out what the operation does not use, list what the context lacks in diagnosticGaps, and use confidence below 0.55 when unsure.
""";

    /// <summary>The JSON object of the answer (inside prose or fences too); null when there is none or it names no operation kind.</summary>
    internal static DiagnosticsUiPlanCompletion? Parse(string? text)
    {
        var start = text?.IndexOf('{') ?? -1;
        var end = text?.LastIndexOf('}') ?? -1;
        if (start < 0 || end <= start)
            return null;
        JsonObject? answer;
        try
        {
            answer = JsonNode.Parse(text![start..(end + 1)]) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        if (Text(answer?["operationKind"]) is not { } operationKind)
            return null;
        return new DiagnosticsUiPlanCompletion(
            OperationKind: operationKind,
            TargetRoute: Text(answer!["targetRoute"]),
            PropertyJson: Json(answer["propertyJson"]),
            PlanJson: Json(answer["planJson"]),
            RequestCoverageJson: Json(answer["requestCoverage"] ?? answer["requestCoverageJson"]),
            Confidence: answer["confidence"] is JsonValue value && value.TryGetValue<double>(out var confidence) ? confidence : null,
            Notes: Text(answer["notes"]),
            DiagnosticGapsJson: Json(answer["diagnosticGaps"] ?? answer["diagnosticGapsJson"]));
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) && text != "null" ? text.Trim() : null;

    /// <summary>The JSON members are kept as text: an object or array as written, a string when it holds JSON.</summary>
    private static string? Json(JsonNode? node) => node switch
    {
        JsonObject { Count: 0 } or JsonArray { Count: 0 } => null,
        JsonObject or JsonArray => node.ToJsonString(JsonOptions),
        _ => Text(node),
    };

    private void Trace(string task, JsonObject planningContext, AgentBackendResolution? resolution, DiagnosticsUiPlanCompletion? completion, string? rawResponse, string? error)
    {
        if (_advisoryLog is null)
            return;
        try
        {
            _advisoryLog.Append(new DiagnosticsAdvisoryAppendRequest(
                RunId: null,
                Source: "diagnostics-ui-plan-completer",
                SessionId: _executionSurface,
                UserRequest: task.Length > 240 ? task[..240] : task,
                FactData: new JsonObject
                {
                    ["planningSource"] = Text(planningContext["source"]),
                    ["routePolicy"] = _routePolicy.ToString(),
                    ["selectedProviderId"] = resolution?.Selection?.ProviderId,
                    ["selectedModelId"] = resolution?.Selection?.ModelId,
                    ["operationKind"] = completion?.OperationKind,
                    ["targetRoute"] = completion?.TargetRoute,
                    ["confidence"] = completion?.Confidence,
                    ["rawResponse"] = rawResponse is { Length: > 900 } ? rawResponse[..900] : rawResponse,
                    ["error"] = error,
                }));
        }
        catch (Exception)
        {
            // Tracing must never affect the operator's task.
        }
    }
}
