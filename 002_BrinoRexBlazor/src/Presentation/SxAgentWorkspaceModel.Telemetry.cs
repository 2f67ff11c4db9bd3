/*
 * Part of the agent workspace model that turns agent runs and tool results into diagnostics and
 * history updates. It formats tool results as bounded text for the model, appends one telemetry
 * record per run, and collects failed AI operations from the audit log that fall inside a run's
 * time window. It records calls to capabilities that change state as app activity events, derives
 * a conversation's first user prompt, and marks conversations unread and refreshes history when a
 * run for this app completes. The telemetry, audit and activity-persistence calls swallow their
 * exceptions, so a diagnostics failure does not fail the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Component model backing the app-embedded agent workspace UI.
/// </summary>
/// <remarks>
/// <para>
/// The conversation store is intentionally NOT an <see cref="IBrinoRexAgentTarget"/>: the
/// agent's own cockpit must not be drivable through the generic agent surface (that would
/// allow the agent to start/cancel/archive its own runs recursively). The destructive public
/// operations remain available to trusted callers — the UI, sessions, harnesses, tests — via
/// <see cref="StartRunAsync(SxAgentWorkspaceStartOptions,Microsoft.AspNetCore.Components.Forms.IBrowserFile[],System.Text.Json.Nodes.JsonObject,CancellationToken)"/>
/// and <see cref="CancelRunAsync"/>. Deciding that a target is or is not agent-drivable is a
/// design decision, not a technical inability to implement it.
/// </para>
/// </remarks>
public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    // -----------------------------------------------------------------------
    // Telemetry helpers
    // -----------------------------------------------------------------------

    private static string BuildModelToolResultText(BrinoRexToolResult result)
    {
        // A successful result with no summary becomes "ok". A failure names the tool and falls
        // back to "unknown error" when Error is null.
        var text = result.Succeeded
            ? result.Summary ?? "ok"
            : $"Tool '{result.ToolName}' failed: {result.Error ?? "unknown error"}.";
        // Data is compacted to 12000 characters before it is appended, then the whole text is
        // capped at 16000 with whitespace runs collapsed. The empty-string fallback covers a blank
        // text, for which truncation returns null.
        return result.Data is null
            ? TruncateForDiagnostics(text, 16000) ?? string.Empty
            : TruncateForDiagnostics($"{text}\nData: {CompactJson(result.Data, 12000)}", 16000) ?? string.Empty;
    }
    /// <summary>
    /// Returns an object's property names as a JSON array in the object's own order. Arrays, plain
    /// values and null all yield null.
    /// </summary>
    private static JsonArray? ResultDataKeys(JsonNode? node) =>
        node is not JsonObject obj ? null : new JsonArray(obj.Select(p => JsonValue.Create(p.Key)).ToArray());
    /// <summary>
    /// Counters arrive from the caller, and only the derived fields are computed here. TotalTokens
    /// adds reasoning tokens only when they are reported: 1000 input plus 200 output with null
    /// reasoning gives 1200.
    /// </summary>
    private void AppendAgentRunTelemetry(
        long startMs, long endMs, string userGoal, string runId,
        BrinoRexAgentRunStatus? terminalStatus, string? errorMessage,
        AgentBackendSelection? backend, string? routeDegradeReason, BrinoRexRoutePolicy routePolicy,
        int eventCount, int toolCallCount, int toolCompletedCount, int toolFailedCount,
        int diagnosticsToolCallCount, int diagnosticsOperationFailedCount,
        int permissionRequestCount, int appActivityCount,
        long inputTokens, long outputTokens, long? reasoningTokens, decimal? costUsd, TimeSpan? modelPlanningLatency)
    {
        // With no telemetry sink injected, the run goes unrecorded.
        if (_diagnosticsRunTelemetry is null)
            return;

        try
        {
            // Clamping the end to the start stops a backwards clock from producing an end before
            // the start or a negative duration. For example, start 5000 and end 4990 give closedAt
            // 5000 and a duration of 0.
            var closedAt = Math.Max(startMs, endMs);
            _diagnosticsRunTelemetry.Append(new DiagnosticsAgentRunTelemetryAppendRequest(
                RunId: runId,
                AppId: AppId,
                SessionId: SessionId,
                UserGoal: TruncateForDiagnostics(userGoal, 240),
                StartedAtUtc: DateTimeOffset.FromUnixTimeMilliseconds(startMs),
                EndedAtUtc: DateTimeOffset.FromUnixTimeMilliseconds(closedAt),
                DurationMs: Math.Max(0, closedAt - startMs),
                DataAsOfUtcMs: closedAt,
                ModelPlanningLatencyMs: modelPlanningLatency is null ? null : (long)Math.Round(modelPlanningLatency.Value.TotalMilliseconds),
                HarnessId: backend?.HarnessId,
                ProviderId: backend?.ProviderId,
                ModelId: backend?.ModelId,
                RoutedProviderId: backend?.RoutedCandidate?.ProviderId,
                RoutedModelId: backend?.RoutedCandidate?.ModelId,
                RoutePolicy: routePolicy.ToString(),
                RouteDegradeReason: routeDegradeReason,
                TerminalStatus: terminalStatus?.ToString(),
                ErrorMessage: TruncateForDiagnostics(errorMessage, 320),
                EventCount: eventCount,
                ToolCallCount: toolCallCount,
                ToolCompletedCount: toolCompletedCount,
                ToolFailedCount: toolFailedCount,
                DiagnosticsToolCallCount: diagnosticsToolCallCount,
                PermissionRequestCount: permissionRequestCount,
                AppActivityCount: appActivityCount,
                InputTokens: inputTokens,
                OutputTokens: outputTokens,
                ReasoningTokens: reasoningTokens,
                TotalTokens: inputTokens + outputTokens + (reasoningTokens ?? 0),
                CostUsd: costUsd,
                DiagnosticsOperationFailedCount: diagnosticsOperationFailedCount));
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Finds failed operations whose source is "ai" and whose start lies in the run window, widened
    /// by two seconds on each side. A run from 10:00:00 to 10:00:30 matches records started between
    /// 09:59:58 and 10:00:32.
    /// </summary>
    private IReadOnlyList<DiagnosticsOperationAuditRecord> GetRecentFailedDiagnosticsOperations(long startMs, long endMs)
    {
        if (_diagnosticsOperationAudit is null)
            return Array.Empty<DiagnosticsOperationAuditRecord>();

        try
        {
            var closedAt = Math.Max(startMs, endMs);
            var startedAfter = DateTimeOffset.FromUnixTimeMilliseconds(startMs).UtcDateTime.AddSeconds(-2);
            var startedBefore = DateTimeOffset.FromUnixTimeMilliseconds(closedAt).UtcDateTime.AddSeconds(2);
            // Filters the snapshot requested with a limit of 48. Source and status are compared
            // without regard to case.
            return _diagnosticsOperationAudit.GetSnapshot(48).Records
                .Where(record =>
                    record.StartedAtUtc >= startedAfter &&
                    record.StartedAtUtc <= startedBefore &&
                    string.Equals(record.Source, "ai", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(record.Status, "failed", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        catch (Exception)
        {
            // A failing audit read yields an empty list rather than an exception.
            return Array.Empty<DiagnosticsOperationAuditRecord>();
        }
    }
    /// <summary>
    /// Null or blank input returns null. Other input is trimmed, every whitespace run (newlines
    /// included) becomes one space, and the text is cut to maxLength plus "...". The result can
    /// therefore be maxLength + 3 characters long.
    /// </summary>
    private static string? TruncateForDiagnostics(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = Regex.Replace(value.Trim(), @"\s+", " ");
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "...";
    }
    /// <summary>
    /// Works like TruncateForDiagnostics but keeps inner whitespace and line breaks as they are.
    /// </summary>
    private static string? TruncateRawForDiagnostics(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "...";
    }

    // -----------------------------------------------------------------------
    // Activity / capability tracking
    // -----------------------------------------------------------------------

    private async Task RecordAppCapabilityActivityAsync(
        string runId,
        BrinoRexToolResult result,
        CancellationToken cancellationToken)
    {
        // Records only capabilities that are neither app actions nor read-only, matching the name
        // case-sensitively. With no capability registry or no match, nothing is recorded.
        var descriptor = _capabilities?.All().FirstOrDefault(d =>
            string.Equals(d.Name, result.ToolName, StringComparison.Ordinal) &&
            d.Kind != BrinoRexAgentCapabilityKind.AppAction &&
            !d.IsReadOnly);
        if (descriptor is null)
            return;

        var summary = FormatCapabilityActivitySummary(descriptor);
        var activity = new BrinoRexAgentAppActivityEvent(runId, "capability", summary)
        {
            Detail = FormatCapabilityActivityDetail(result.Summary)
        };

        // Persisting through the orchestrator may fail. The event is still added to the local list
        // and the UI notified, so the workspace shows it either way.
        try
        {
            await _orchestrator.RecordAppActivityAsync(runId, activity, cancellationToken);
        }
        catch (Exception)
        {
        }

        _events.Add(activity);
        NotifyChanged();
    }

    private static string FormatCapabilityActivitySummary(BrinoRexAgentCapabilityDescriptor descriptor)
        => "The agent invoked the app capability \"" + descriptor.Name + "\".";

    /// <summary>
    /// Caps the tool summary at 220 characters plus "..." and, unlike TruncateForDiagnostics, keeps
    /// inner whitespace. A blank summary gives no detail.
    /// </summary>
    private static string? FormatCapabilityActivityDetail(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return null;
        var trimmed = summary.Trim();
        return trimmed.Length <= 220
            ? trimmed
            : trimmed[..220] + "...";
    }

    // -----------------------------------------------------------------------
    // History helpers
    // -----------------------------------------------------------------------

    private async Task<string?> DeriveFirstUserPromptAsync(string runId)
    {
        // Looks up the run in the orchestrator first, then among locally known runs. If neither
        // finds it, the orchestrator's raw event log is replayed; otherwise the run's conversation
        // events are used.
        var run = await _orchestrator.GetRunAsync(runId) ?? FindRunById(runId);
        IReadOnlyList<BrinoRexAgentEvent> events = run is null
            ? await _orchestrator.ReplayAsync(runId)
            : await ReplayConversationEventsAsync(run);
        // Takes the content of the first completed message with the user role. If there is none,
        // it falls back to the run title, which may itself be null.
        var firstUserPrompt = events.OfType<BrinoRexAgentMessageCompletedEvent>()
            .Select(e => e.Message)
            .FirstOrDefault(m => m.Role == BrinoRexAgentRole.User)?.Content;
        firstUserPrompt ??= run?.Title;
        return firstUserPrompt;
    }

    /// <summary>
    /// Completions for other apps are ignored, using an ordinal AppId match. The dictionary serves
    /// as a set, so TryAdd leaves a single unread mark when a conversation completes more than
    /// once.
    /// </summary>
    private void OnRunCompleted(BrinoRexAgentRun run)
    {
        if (run is null || !string.Equals(run.AppId, AppId, StringComparison.Ordinal))
            return;

        _unreadConversationKeys.TryAdd(GetConversationKey(run), 0);
        // The refresh is not awaited. It catches its own exceptions and reports them through
        // ErrorMessage.
        _ = RefreshHistoryFromCompletionAsync();
    }

    private async Task RefreshHistoryFromCompletionAsync()
    {
        if (IsDisposed)
            return;

        try
        {
            await RefreshHistoryAsync();
            // Disposal is checked again after the await because the model may be disposed while
            // history loads, and a disposed model must not be notified.
            if (IsDisposed)
                return;
            NotifyChanged();
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                ErrorMessage = ex.Message;
                NotifyChanged();
            }
        }
    }

    private static IReadOnlyDictionary<string, JsonNode?> MergeMetadata(
        IReadOnlyDictionary<string, JsonNode?> metadata,
        string key,
        string value)
    {
        // Builds a new ordinal-keyed dictionary with the key set to the value, overwriting any
        // existing entry and leaving the input unchanged.
        var copy = metadata.Count == 0
            ? new Dictionary<string, JsonNode?>(StringComparer.Ordinal)
            : new Dictionary<string, JsonNode?>(metadata, StringComparer.Ordinal);
        copy[key] = JsonValue.Create(value);
        return copy;
    }

    /// <summary>
    /// Prompt text with its selectable options. The kind defaults to a quick reply.
    /// </summary>
    private sealed record StructuredChoicePrompt(
        string Prompt,
        IReadOnlyList<SxAgentChoiceOption> Options,
        SxAgentChoicePromptKind Kind = SxAgentChoicePromptKind.QuickReply);

    /// <summary>
    /// Carries the built request or an error message, along with the chosen backend and routing
    /// details. RoutePolicy defaults to Quality.
    /// </summary>
    private sealed record AgentRunRequestBuildResult(
        BrinoRexAgentRunRequest? Request,
        string? ErrorMessage,
        AgentBackendSelection? Backend = null,
        string? RouteDegradeReason = null,
        BrinoRexRoutePolicy RoutePolicy = BrinoRexRoutePolicy.Quality);

    /// <summary>
    /// Outcome of one run attempt. The flag marks a routed-provider failure that is treated as
    /// retryable.
    /// </summary>
    private sealed record AgentRunAttemptResult(
        BrinoRexAgentRunStatus? Status,
        string? ErrorMessage,
        bool RetryableRoutedProviderFailure);

    private sealed partial record AgentTurnInputBuildResult(
        BrinoRexAgentTurnInput? Value,
        string? ErrorMessage,
        AgentBackendSelection? Backend = null,
        string? RouteDegradeReason = null,
        BrinoRexRoutePolicy RoutePolicy = BrinoRexRoutePolicy.Quality);
}
