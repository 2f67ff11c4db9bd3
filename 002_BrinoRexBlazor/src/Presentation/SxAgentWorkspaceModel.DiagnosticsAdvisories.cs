/*
 * Turns a finished agent run's event list into diagnostics output. It counts tool calls, failures,
 * permission requests, app activities and token usage, and builds a flat JSON object of timings
 * and counts. It passes those counts to AppendAgentRunTelemetry. Only when an advisory log is
 * present does it go on to build a richer fact object with capped trace lists and choose advisory
 * entries from route degradation, failures, permissions and terminal status. All of that is
 * appended in a single request. It reads the two diagnostics sinks, AppId, SessionId and
 * RoutePolicy, and writes no model state itself.
 */
using Microsoft.AspNetCore.Components.Forms;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Harnesses.Cli;
using BrinoRex.AI.Runtime.Providers;
using BrinoRex.AI.Runtime.Streaming;
using BrinoRex.Blazor.Presentation.Speech;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Chat;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.Services.Execution;
using System.IO;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;

namespace BrinoRex.Blazor.Presentation
{
    public sealed partial class SxAgentWorkspaceModel : SxComponentModel
    {
        /// <summary>
        /// Called once per finished run with that run's full event list; every count below comes
        /// from filtering this list by event type. A null firstRecordedActionStartMs is allowed and
        /// yields zero latency rather than an error.
        /// </summary>
        private void AppendAgentRunDiagnosticsAdvisories(
            long? firstRecordedActionStartMs,
            string userGoal,
            string runId,
            BrinoRexAgentRunStatus? terminalStatus,
            string? errorMessage,
            AgentBackendSelection? backend,
            string? routeDegradeReason,
            BrinoRexRoutePolicy? routePolicy,
            BrinoRexAgentTurnInput runInput,
            IReadOnlyList<BrinoRexAgentEvent> events)
        {
            // With neither sink configured, the method returns before any event enumeration, so
            // runs cost nothing extra when diagnostics are off.
            if (_diagnosticsAdvisoryLog is null && _diagnosticsRunTelemetry is null)
            {
                return;
            }

            // A policy passed in for this run wins over the model's current RoutePolicy. Every
            // record below reports this one resolved value.
            var effectiveRoutePolicy = routePolicy ?? RoutePolicy;
            var endMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A missing start collapses onto endMs, so the latency fields become 0 instead of a
            // huge or negative number. Example: start null, end 1000 gives latency 1000 - 1000 =
            // 0.
            var startMs = firstRecordedActionStartMs ?? endMs;
            var toolCalls = events.OfType<BrinoRexAgentToolCallStartedEvent>().ToArray();
            var toolCompleted = events.OfType<BrinoRexAgentToolCallCompletedEvent>().ToArray();
            var toolFailures = events.OfType<BrinoRexAgentToolCallFailedEvent>().ToArray();
            // A completed event with Success false counts as a failure separately from
            // BrinoRexAgentToolCallFailedEvent. Both kinds feed the failure totals below.
            var completedFailures = toolCompleted.Where(static completed => !completed.Success).ToArray();
            var permissionRequests = events.OfType<BrinoRexAgentPermissionRequestedEvent>().ToArray();
            var appActivities = events.OfType<BrinoRexAgentAppActivityEvent>().ToArray();
            // Violations are app activities whose name starts with "tool-isolation-" in any letter
            // case. They are a subset of appActivities, so each one is also counted in
            // appActivityCount.
            var isolationViolations = appActivities.Where(static activity =>
                activity.Name.StartsWith("tool-isolation-", StringComparison.OrdinalIgnoreCase)).ToArray();
            var turnCompleted = events.OfType<BrinoRexAgentTurnCompletedEvent>().ToArray();
            // Only failed diagnostics operations inside this run's window [startMs, endMs] are
            // taken, so failures from other runs in the same session are excluded by time.
            var recentFailedDiagnostics = GetRecentFailedDiagnosticsOperations(startMs, endMs);
            // Unlike the isolation check, this prefix match is ordinal and case-sensitive, so
            // "Diagnostics." tools are not counted here.
            var diagnosticsCompletedFailures = completedFailures
                .Where(static completed => completed.ToolName.StartsWith("diagnostics.", StringComparison.Ordinal))
                .ToArray();
            // Despite the name this is a count, not a list. Each failed event and each
            // unsuccessful completion adds one. Example: 2 failed events plus 1 completion with
            // Success false gives 3.
            var failedToolNames = toolFailures.Length + completedFailures.Length;
            // Example: 1 recent failed operation in the window plus 2 unsuccessful
            // "diagnostics."-prefixed completions gives 3.
            var failedDiagnosticsOperations = recentFailedDiagnostics.Count + diagnosticsCompletedFailures.Length;
            // Turns without a Usage object are dropped, so providers that report no usage
            // contribute nothing instead of throwing.
            var usageEvents = turnCompleted
                .Select(static completed => completed.Usage)
                .Where(static usage => usage is not null)
                .Select(static usage => usage!)
                .ToArray();
            // Missing input or output counts are treated as 0, so these totals are always a
            // number, possibly 0.
            var inputTokens = usageEvents.Sum(static usage => usage.InputTokens ?? 0L);
            var outputTokens = usageEvents.Sum(static usage => usage.OutputTokens ?? 0L);
            // Reasoning tokens stay null unless at least one turn reports them, which keeps "not
            // reported" apart from "zero". Example: usages with null and 50 give 50, while usages
            // with null and null give null.
            var reasoningTokens = usageEvents.Any(static usage => usage.ReasoningTokens is not null)
                ? usageEvents.Sum(static usage => usage.ReasoningTokens ?? 0L)
                : (long?)null;
            // Same null-versus-zero rule as reasoning tokens, applied to the decimal cost
            // estimate.
            var tokenCostUsd = usageEvents.Any(static usage => usage.EstimatedCostUsd is not null)
                ? usageEvents.Sum(static usage => usage.EstimatedCostUsd ?? 0m)
                : (decimal?)null;
            // This counts started diagnostics calls, not completed ones, using the same
            // case-sensitive prefix as the failure filter.
            var diagnosticsToolCallCount = toolCalls.Count(static toolCall =>
                toolCall.ToolName.StartsWith("diagnostics.", StringComparison.Ordinal));
            // The estimate may be null. It is then written as JSON null and rounded to whole
            // milliseconds only when present.
            var estimatedModelPlanningLatency = EstimateModelPlanningLatency(firstRecordedActionStartMs, events);
            var eventTiming = BuildAgentRunEventTiming(startMs, events);
            var inputAudit = BuildRunInputAudit(runInput);
            // These request-level facts are attached to the append request, not to any single
            // advisory. Both latency keys hold the same endMs - startMs value clamped at 0. The
            // keys modelRoundCount and diagnosticsCallCount carry the literal string "unavailable"
            // rather than a number. totalTokens adds reasoning tokens only when they were
            // reported.
            var eventFacts = new JsonObject
            {
                ["externalStartMs"] = null,
                ["externalStartMsNote"] = "Host message_received_at is not available inside the component model; firstRecordedActionStartMs is the earliest model-observable submit timestamp.",
                ["firstRecordedActionStartMs"] = startMs,
                ["endMs"] = endMs,
                ["fullUserVisibleLatencyMs"] = Math.Max(0L, endMs - startMs),
                ["recordedActionLatencyMs"] = Math.Max(0L, endMs - startMs),
                ["timeToFirstToolStartedMs"] = eventTiming.TimeToFirstToolStartedMs,
                ["timeToFirstToolCompletedMs"] = eventTiming.TimeToFirstToolCompletedMs,
                ["firstToolActiveDurationMs"] = eventTiming.FirstToolActiveDurationMs,
                ["timeToFirstDiagnosticsToolStartedMs"] = eventTiming.TimeToFirstDiagnosticsToolStartedMs,
                ["timeToFirstDiagnosticsToolCompletedMs"] = eventTiming.TimeToFirstDiagnosticsToolCompletedMs,
                ["firstDiagnosticsToolActiveDurationMs"] = eventTiming.FirstDiagnosticsToolActiveDurationMs,
                ["firstToolName"] = eventTiming.FirstToolName,
                ["firstDiagnosticsToolName"] = eventTiming.FirstDiagnosticsToolName,
                ["modelPlanningLatencyMs"] = estimatedModelPlanningLatency.HasValue
                    ? JsonValue.Create((long)Math.Round(estimatedModelPlanningLatency.Value.TotalMilliseconds))
                    : null,
                ["eventCount"] = events.Count,
                ["toolCallCount"] = toolCalls.Length,
                ["toolCompletedCount"] = toolCompleted.Length,
                ["toolFailedCount"] = failedToolNames,
                ["diagnosticsOperationFailedCount"] = failedDiagnosticsOperations,
                ["diagnosticsToolCallCount"] = diagnosticsToolCallCount,
                ["permissionRequestCount"] = permissionRequests.Length,
                ["appActivityCount"] = appActivities.Length,
                ["toolIsolationViolationCount"] = isolationViolations.Length,
                ["modelRoundCount"] = "unavailable",
                ["diagnosticsCallCount"] = "unavailable",
                ["inputTokens"] = inputTokens,
                ["outputTokens"] = outputTokens,
                ["reasoningTokens"] = reasoningTokens.HasValue ? JsonValue.Create(reasoningTokens.Value) : null,
                ["totalTokens"] = inputTokens + outputTokens + (reasoningTokens ?? 0L),
                ["tokenCostUsd"] = tokenCostUsd.HasValue ? JsonValue.Create(tokenCostUsd.Value) : null,
                ["routePolicy"] = effectiveRoutePolicy.ToString(),
                ["terminalStatus"] = terminalStatus?.ToString(),
                ["toolIsolationPolicy"] = ReadMetadataString(runInput, "brinorex.agent.toolIsolationPolicy"),
                ["mcpSessionId"] = ReadMetadataString(runInput, "brinorex.agent.mcpSessionId"),
                ["systemPromptSectionCount"] = runInput?.SystemPromptSections.Count ?? 0,
                ["toolSurfaceToolCount"] = CountRunToolSurfaceTools(runInput),
            };

            // Telemetry is recorded before the advisory-log check, so a model with only telemetry
            // configured still receives every count, token total and latency estimate.
            AppendAgentRunTelemetry(
                startMs,
                endMs,
                userGoal,
                runId,
                terminalStatus,
                errorMessage,
                backend,
                routeDegradeReason,
                effectiveRoutePolicy,
                events.Count,
                toolCalls.Length,
                toolCompleted.Length,
                failedToolNames,
                diagnosticsToolCallCount,
                failedDiagnosticsOperations,
                permissionRequests.Length,
                appActivities.Length,
                inputTokens,
                outputTokens,
                reasoningTokens,
                tokenCostUsd,
                estimatedModelPlanningLatency);

            // Telemetry-only configuration stops here, which skips the heavier trace, path recipe
            // and advisory construction below.
            if (_diagnosticsAdvisoryLog is null)
            {
                return;
            }

            // The path recipe is derived from the tool trace, so the trace must be built first.
            // Both exist only when an advisory log will receive them.
            var toolTrace = BuildToolCallTrace(startMs, events);
            var pathRecipe = BuildAgentRunPathRecipe(startMs, endMs, userGoal, terminalStatus, errorMessage, toolTrace);
            // This fact object is shared by the trace advisory and, when they apply, the
            // tool-failure, permission and cancelled advisories. Each list is capped at 8 entries,
            // or 16 for app activities, and free-text messages are cut to 240 characters, which
            // keeps one run's record bounded however many events it produced.
            var fact = new JsonObject
            {
                ["appId"] = AppId,
                ["sessionId"] = SessionId,
                ["runId"] = runId,
                ["harnessId"] = backend?.HarnessId,
                ["providerId"] = backend?.ProviderId,
                ["modelId"] = backend?.ModelId,
                ["routedProviderId"] = backend?.RoutedCandidate?.ProviderId,
                ["routedModelId"] = backend?.RoutedCandidate?.ModelId,
                ["routePolicy"] = effectiveRoutePolicy.ToString(),
                ["firstToolName"] = eventTiming.FirstToolName,
                ["firstDiagnosticsToolName"] = eventTiming.FirstDiagnosticsToolName,
                ["inputAudit"] = inputAudit,
                ["toolTrace"] = toolTrace,
                ["pathRecipe"] = pathRecipe,
                ["toolFailures"] = new JsonArray(toolFailures
                    .Take(8)
                    .Select(static failed => new JsonObject
                    {
                        ["toolCallId"] = failed.ToolCallId,
                        ["toolName"] = failed.ToolName,
                        ["message"] = TruncateForDiagnostics(failed.Message, 240),
                        ["occurredAtUtc"] = failed.OccurredAtUtc,
                    })
                    .Cast<JsonNode?>()
                    .ToArray()),
                ["failedToolResults"] = new JsonArray(toolCompleted
                    .Where(static completed => !completed.Success)
                    .Take(8)
                    .Select(static completed => new JsonObject
                    {
                        ["toolCallId"] = completed.ToolCallId,
                        ["toolName"] = completed.ToolName,
                        ["message"] = TruncateForDiagnostics(completed.Message, 240),
                        ["occurredAtUtc"] = completed.OccurredAtUtc,
                    })
                    .Cast<JsonNode?>()
                    .ToArray()),
                ["diagnosticsOperationFailures"] = new JsonArray(recentFailedDiagnostics
                    .Take(8)
                    .Select(static failed => new JsonObject
                    {
                        ["capabilityId"] = failed.CapabilityId,
                        ["operationId"] = failed.OperationId,
                        ["errorCode"] = failed.ErrorCode,
                        ["startedAtUtc"] = failed.StartedAtUtc,
                    })
                    .Cast<JsonNode?>()
                    .ToArray()),
                ["permissionRequests"] = new JsonArray(permissionRequests
                    .Take(8)
                    .Select(static request => new JsonObject
                    {
                        ["permissionRequestId"] = request.PermissionRequestId,
                        ["permissionKind"] = request.PermissionKind.ToString(),
                        ["prompt"] = TruncateForDiagnostics(request.Prompt, 240),
                        ["occurredAtUtc"] = request.OccurredAtUtc,
                    })
                    .Cast<JsonNode?>()
                    .ToArray()),
                ["appActivities"] = new JsonArray(appActivities
                    .Take(16)
                    .Select(static activity => new JsonObject
                    {
                        ["activityId"] = activity.ActivityId,
                        ["name"] = activity.Name,
                        ["summary"] = TruncateForDiagnostics(activity.Summary, 240),
                        ["filePath"] = activity.FilePath,
                        ["occurredAtUtc"] = activity.OccurredAtUtc,
                    })
                    .Cast<JsonNode?>()
                    .ToArray()),
                ["toolIsolationViolations"] = new JsonArray(isolationViolations
                    .Take(8)
                    .Select(static activity => new JsonObject
                    {
                        ["activityId"] = activity.ActivityId,
                        ["name"] = activity.Summary,
                        ["filePath"] = activity.FilePath,
                        ["occurredAtUtc"] = activity.OccurredAtUtc,
                    })
                    .Cast<JsonNode?>()
                    .ToArray()),
            };

            // The run-trace entry is always added first, so every appended request holds at least
            // one advisory even for a clean run.
            var advisories = new List<DiagnosticsAdvisoryEntry>
            {
                new(
                    EntryId: null,
                    CapturedAtUtc: null,
                    Kind: "agent-run-trace",
                    Severity: "info",
                    Category: "execution",
                    ScopeType: "run",
                    ScopeId: null,
                    ScopeIndex: null,
                    SourcePath: null,
                    ComponentKind: null,
                    ElementId: null,
                    Title: "Agent workspace run trace",
                    Outcome: "The operator needs a host-observable run trace that separates submit latency, model routing, tool use, permissions, and terminal status.",
                    SuggestedAction: "Use this trace as the common diagnostics record before attributing a slow or failed UI task to a specific page or action primitive.",
                    StateSummary: null,
                    FactData: fact),
            };

            // A whitespace-only reason counts as no degradation. The degraded-route entry carries
            // its own small fact object instead of the shared one.
            if (!string.IsNullOrWhiteSpace(routeDegradeReason))
            {
                advisories.Add(new DiagnosticsAdvisoryEntry(
                    EntryId: null,
                    CapturedAtUtc: null,
                    Kind: "agent-model-route-degraded",
                    Severity: "warning",
                    Category: "model-routing",
                    ScopeType: "run",
                    ScopeId: null,
                    ScopeIndex: null,
                    SourcePath: null,
                    ComponentKind: null,
                    ElementId: null,
                    Title: "Agent run used a degraded model route",
                    Outcome: "The operator needs the fast/default model route to be available before escalating or degrading.",
                    SuggestedAction: "Inspect provider health, model catalog entries, configured defaults, and local endpoint availability before blaming UI target selection.",
                    StateSummary: null,
                    FactData: new JsonObject
                    {
                        ["reason"] = routeDegradeReason,
                        ["providerId"] = backend?.ProviderId,
                        ["modelId"] = backend?.ModelId,
                        ["routePolicy"] = effectiveRoutePolicy.ToString(),
                    }));
            }

            // Either kind of failure is enough to trigger this warning. It carries the shared fact
            // object, so the capped failure lists travel with it.
            if (failedToolNames > 0 || failedDiagnosticsOperations > 0)
            {
                advisories.Add(new DiagnosticsAdvisoryEntry(
                    EntryId: null,
                    CapturedAtUtc: null,
                    Kind: "agent-tool-call-failed",
                    Severity: "warning",
                    Category: "execution",
                    ScopeType: "run",
                    ScopeId: null,
                    ScopeIndex: null,
                    SourcePath: null,
                    ComponentKind: null,
                    ElementId: null,
                    Title: "One or more agent UI operations failed",
                    Outcome: "The operator needs failed tool calls and diagnostics operation failures to be attributed to tool availability, permissions, diagnostics contract, target metadata, or host resilience.",
                    SuggestedAction: "Inspect failed tool names, operation audit records, and error codes, then improve the corresponding diagnostics tool or capability contract instead of adding a path-specific workaround.",
                    StateSummary: null,
                    FactData: fact));
            }

            // Added for any permission request at all, whatever the outcome of that request.
            if (permissionRequests.Length > 0)
            {
                advisories.Add(new DiagnosticsAdvisoryEntry(
                    EntryId: null,
                    CapturedAtUtc: null,
                    Kind: "agent-permission-requested",
                    Severity: "info",
                    Category: "execution",
                    ScopeType: "run",
                    ScopeId: null,
                    ScopeIndex: null,
                    SourcePath: null,
                    ComponentKind: null,
                    ElementId: null,
                    Title: "Agent run requested permission",
                    Outcome: "The operator needs permission gates to be visible in timing analysis because they inflate user-visible latency.",
                    SuggestedAction: "Report permission waits separately from diagnostics execution time and only optimize the underlying action after removing approval latency from the measurement.",
                    StateSummary: null,
                    FactData: fact));
            }

            // A non-empty error message alone marks the run as failed whatever the status. Because
            // of the else below, a cancelled run that also carries an error message is reported as
            // failed, not cancelled. Its fact object truncates the error to 320 characters.
            if (terminalStatus == BrinoRexAgentRunStatus.Failed || !string.IsNullOrWhiteSpace(errorMessage))
            {
                advisories.Add(new DiagnosticsAdvisoryEntry(
                    EntryId: null,
                    CapturedAtUtc: null,
                    Kind: "agent-run-failed",
                    Severity: "critical",
                    Category: "execution",
                    ScopeType: "run",
                    ScopeId: null,
                    ScopeIndex: null,
                    SourcePath: null,
                    ComponentKind: null,
                    ElementId: null,
                    Title: "Agent workspace run failed",
                    Outcome: "The operator needs terminal failures recorded with the selected backend, route policy, failed tools, and latency.",
                    SuggestedAction: "Classify whether this is model routing, tool execution, diagnostics host, permission, or target-authoring before changing page-specific code.",
                    StateSummary: null,
                    FactData: new JsonObject
                    {
                        ["appId"] = AppId,
                        ["sessionId"] = SessionId,
                        ["runId"] = runId,
                        ["harnessId"] = backend?.HarnessId,
                        ["providerId"] = backend?.ProviderId,
                        ["modelId"] = backend?.ModelId,
                        ["routePolicy"] = effectiveRoutePolicy.ToString(),
                        ["toolFailedCount"] = failedToolNames,
                        ["diagnosticsOperationFailedCount"] = failedDiagnosticsOperations,
                        ["error"] = TruncateForDiagnostics(errorMessage, 320),
                    }));
            }
            else if (terminalStatus == BrinoRexAgentRunStatus.Cancelled)
            {
                // Reached only when the status is Cancelled and no error message was given. At
                // most one of the failed and cancelled entries is ever added.
                advisories.Add(new DiagnosticsAdvisoryEntry(
                    EntryId: null,
                    CapturedAtUtc: null,
                    Kind: "agent-run-cancelled",
                    Severity: "info",
                    Category: "execution",
                    ScopeType: "run",
                    ScopeId: null,
                    ScopeIndex: null,
                    SourcePath: null,
                    ComponentKind: null,
                    ElementId: null,
                    Title: "Agent workspace run was cancelled",
                    Outcome: "The operator needs cancellations separated from slow diagnostics or failed target selection.",
                    SuggestedAction: "Exclude cancelled runs from action primitive latency averages unless the cancellation itself is under investigation.",
                    StateSummary: null,
                    FactData: fact));
            }

            // All advisories go out in one request along with eventFacts as request-level data.
            // The request-level SessionId is null, while AppId and the per-advisory facts still
            // carry the session.
            try
            {
                // The null-forgiving operator holds because the null case returned earlier. The
                // user goal is cut to 240 characters before it is stored.
                _diagnosticsAdvisoryLog!.Append(new DiagnosticsAdvisoryAppendRequest(
                    RunId: runId,
                    Source: "sx-agent-workspace",
                    AppId: AppId,
                    SessionId: null,
                    UserRequest: TruncateForDiagnostics(userGoal, 240),
                    ToolCallId: null,
                    FactData: eventFacts,
                    Advisories: advisories));
            }
            catch
            {
                // Diagnostics must not affect the user's agent run.
            }
        }
    }
}
