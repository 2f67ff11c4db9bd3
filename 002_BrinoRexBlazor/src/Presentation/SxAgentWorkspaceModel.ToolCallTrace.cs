/*
 * Builds JSON diagnostics for one agent run from its event list. BuildToolCallTrace keeps only
 * events at or after the run start and pairs each tool-call start with the latest completion and
 * failure that share its id. It then emits one entry per call through BuildToolCallTraceEntry, and
 * appends completions and failures that had no start. BuildAgentRunPathRecipe reads those entries
 * back by key name, classifies each step into a phase and hashes the goal, status and steps into a
 * fingerprint. The recipe therefore depends on the key names the entry builder writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>
    /// Entries come out in three groups: started calls in start-time order, then unmatched
    /// completions, then unmatched failures, each ordered by timestamp.
    /// </summary>
    private static JsonArray BuildToolCallTrace(
        long startMs,
        IReadOnlyList<BrinoRexAgentEvent> events)
    {
        // startMs is Unix milliseconds; all three filters below drop events timestamped before
        // this instant.
        var runStart = DateTimeOffset.FromUnixTimeMilliseconds(startMs);
        var started = events.OfType<BrinoRexAgentToolCallStartedEvent>()
            .Where(agentEvent => agentEvent.Timestamp >= runStart)
            .OrderBy(agentEvent => agentEvent.Timestamp)
            .ToArray();
        // When one call id has several completions, only the latest is kept; the stable OrderBy
        // makes Last pick the later input event on equal timestamps. Ordinal comparison keeps ids
        // that differ only in case apart.
        var completed = events.OfType<BrinoRexAgentToolCallCompletedEvent>()
            .Where(agentEvent => agentEvent.Timestamp >= runStart)
            .GroupBy(agentEvent => agentEvent.Result.ToolCallId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(agentEvent => agentEvent.Timestamp).Last(),
                StringComparer.Ordinal);
        var failed = events.OfType<BrinoRexAgentToolCallFailedEvent>()
            .Where(agentEvent => agentEvent.Timestamp >= runStart)
            .GroupBy(agentEvent => agentEvent.ToolCallId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(agentEvent => agentEvent.Timestamp).Last(),
                StringComparer.Ordinal);
        var trace = new JsonArray();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        // A start with neither completion nor failure still produces an entry, with both lookups
        // null.
        for (var index = 0; index < started.Length; index++)
        {
            var startedEvent = started[index];
            // Marks the id so the unmatched passes below skip it. A repeated start event for one
            // id yields two entries sharing the same completion and failure.
            seenIds.Add(startedEvent.ToolCall.Id);
            completed.TryGetValue(startedEvent.ToolCall.Id, out var completion);
            failed.TryGetValue(startedEvent.ToolCall.Id, out var failure);
            trace.Add(BuildToolCallTraceEntry(
                index,
                startedEvent.ToolCall.Id,
                startedEvent.ToolCall.ToolName,
                startedEvent.Timestamp,
                startedEvent.ToolCall.Arguments,
                completion,
                failure));
        }

        // Completions whose id had no start in the window get no start time or arguments; their
        // index continues from trace.Count.
        foreach (var completion in completed.Values
                     .Where(agentEvent => !seenIds.Contains(agentEvent.Result.ToolCallId))
                     .OrderBy(agentEvent => agentEvent.Timestamp))
        {
            trace.Add(BuildToolCallTraceEntry(
                trace.Count,
                completion.Result.ToolCallId,
                completion.Result.ToolName,
                null,
                null,
                completion,
                null));
        }

        // The completion pass does not add to seenIds, so an id with a completion and a failure
        // but no start appears twice: once from that pass and once here.
        foreach (var failure in failed.Values
                     .Where(agentEvent => !seenIds.Contains(agentEvent.ToolCallId))
                     .OrderBy(agentEvent => agentEvent.Timestamp))
        {
            trace.Add(BuildToolCallTraceEntry(
                trace.Count,
                failure.ToolCallId,
                failure.ToolName,
                null,
                null,
                null,
                failure));
        }

        return trace;
    }

    private static JsonObject BuildAgentRunPathRecipe(
        long startMs,
        long endMs,
        string? userGoal,
        BrinoRexAgentRunStatus? terminalStatus,
        string? errorMessage,
        JsonArray toolTrace)
    {
        var steps = new JsonArray();
        // Null goal or status still contributes an empty part, so the line positions in the joined
        // fingerprint input stay fixed.
        var fingerprintParts = new List<string>
        {
            userGoal ?? string.Empty,
            terminalStatus?.ToString() ?? string.Empty,
        };

        // index is the position in toolTrace, counting skipped non-object nodes, so step indices
        // can have gaps.
        foreach (var (node, index) in toolTrace.Select((node, index) => (node, index)))
        {
            if (node is not JsonObject trace)
            {
                continue;
            }

            var toolName = TraceString(trace, "toolName");
            var argumentsJson = TraceString(trace, "argumentsJson");
            var resultSucceeded = TraceBool(trace, "resultSucceeded");
            var phase = ClassifyRecipeStep(toolName);
            // A null success flag interpolates as empty, so a call that only failed adds
            // "navigate-to-page:{...}:" while a successful one ends in ":True".
            fingerprintParts.Add($"{toolName}:{argumentsJson}:{resultSucceeded}");

            // Error, code and duration prefer the completion's values and fall back to the
            // failure's. replayCandidate is true only for successful navigate or execute steps.
            steps.Add(new JsonObject
            {
                ["index"] = index,
                ["phase"] = phase,
                ["toolName"] = toolName,
                ["argumentsJson"] = argumentsJson,
                ["succeeded"] = resultSucceeded,
                ["errorCode"] = TraceString(trace, "resultErrorCode") ?? TraceString(trace, "failureErrorCode"),
                ["error"] = TraceString(trace, "resultError") ?? TraceString(trace, "failureError"),
                ["durationMs"] = TraceLong(trace, "durationMs") ?? TraceLong(trace, "failureDurationMs"),
                ["dataKeys"] = trace["resultDataKeys"]?.DeepClone(),
                ["modelToolResultPreview"] = TruncateForDiagnostics(TraceString(trace, "modelToolResultText"), 900),
                ["replayCandidate"] = resultSucceeded == true
                    && (string.Equals(phase, "navigate", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(phase, "execute", StringComparison.OrdinalIgnoreCase)),
            });
        }

        // A run counts as succeeded only with Completed status and a blank error message.
        var succeeded = terminalStatus == BrinoRexAgentRunStatus.Completed
            && string.IsNullOrWhiteSpace(errorMessage);
        // endedAtMs is clamped to at least the start, and durationMs to at least zero; for start
        // 5000 and end 4000 that gives 5000 and 0.
        return new JsonObject
        {
            ["schema"] = "brinorex.diagnostics.operablePathRecipe.v1",
            ["source"] = "sx-agent-workspace-tool-trace",
            ["userGoal"] = TruncateForDiagnostics(userGoal, 500),
            ["startedAtMs"] = startMs,
            ["endedAtMs"] = Math.Max(startMs, endMs),
            ["durationMs"] = Math.Max(0L, endMs - startMs),
            ["terminalStatus"] = terminalStatus?.ToString(),
            ["succeeded"] = succeeded,
            ["error"] = TruncateForDiagnostics(errorMessage, 500),
            ["pathFingerprint"] = StableRecipeFingerprint(string.Join("\n", fingerprintParts)),
            ["stepCount"] = steps.Count,
            ["steps"] = steps,
            ["cachePolicy"] = new JsonObject
            {
                ["candidateOnly"] = true,
                ["refreshCurrentOperableGraphBeforeReplay"] = true,
                ["fallBackToExplorationOnBindingOrVerificationFailure"] = true,
                ["benchmarksShouldDisablePathCache"] = true,
            },
        };
    }

    /// <summary>
    /// Order of checks matters: get-operable-path-cache must be tested before the get- prefix or it
    /// would be classed as observe. Execute names are matched before the observe prefixes.
    /// </summary>
    private static string ClassifyRecipeStep(string? toolName)
    {
        toolName = CanonicalAgentToolName(toolName);
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return "unknown";
        }

        if (string.Equals(toolName, "get-operable-path-cache", StringComparison.OrdinalIgnoreCase))
        {
            return "cache";
        }

        if (string.Equals(toolName, "navigate-to-page", StringComparison.OrdinalIgnoreCase))
        {
            return "navigate";
        }

        if (string.Equals(toolName, "report-task-outcome", StringComparison.OrdinalIgnoreCase))
        {
            return "verify";
        }

        if (toolName.StartsWith("execute-", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "run-diagnostics-ui-task", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toolName, "invoke-agent-tool", StringComparison.OrdinalIgnoreCase))
        {
            return "execute";
        }

        if (toolName.StartsWith("get-", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("list-", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("browse-", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("query-", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("available-", StringComparison.OrdinalIgnoreCase)
            || toolName.StartsWith("find-", StringComparison.OrdinalIgnoreCase))
        {
            return "observe";
        }

        return "other";
    }

    /// <summary>
    /// Returns null for a missing key, a JSON null, a non-value node or a value that is not a
    /// string.
    /// </summary>
    private static string? TraceString(JsonObject trace, string key)
        => trace.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<string>(out var text)
                ? text
                : null;

    /// <summary>
    /// Yields null, not false, when the flag is absent, so callers can tell "no result" from
    /// "failed result".
    /// </summary>
    private static bool? TraceBool(JsonObject trace, string key)
        => trace.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<bool>(out var boolean)
                ? boolean
                : null;

    private static long? TraceLong(JsonObject trace, string key)
        => trace.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<long>(out var number)
                ? number
                : null;

    /// <summary>
    /// 64-bit FNV-1a over UTF-16 code units, with unchecked letting the multiply wrap modulo 2^64.
    /// Each char is XORed whole, so the result differs from FNV-1a over UTF-8 bytes for non-ASCII
    /// text. Unlike string.GetHashCode, the value is the same in every process. The hex form has no
    /// zero padding, so its length varies up to 16 characters.
    /// </summary>
    private static string StableRecipeFingerprint(string value)
    {
        unchecked
        {
            const ulong offset = 14695981039346656037;
            const ulong prime = 1099511628211;
            var hash = offset;
            foreach (var character in value)
            {
                hash ^= character;
                hash *= prime;
            }

            return hash.ToString("x");
        }
    }

    /// <summary>
    /// Completion and failure sections are independent, so an entry can carry both when a call has
    /// both events.
    /// </summary>
    private static JsonObject BuildToolCallTraceEntry(
        int index,
        string toolCallId,
        string toolName,
        DateTimeOffset? startedAt,
        JsonObject? arguments,
        BrinoRexAgentToolCallCompletedEvent? completion,
        BrinoRexAgentToolCallFailedEvent? failure)
    {
        var entry = new JsonObject
        {
            ["index"] = index,
            ["toolCallId"] = toolCallId,
            ["toolName"] = toolName,
            ["startedAtUtc"] = startedAt?.UtcDateTime.ToString("O"),
            ["argumentsJson"] = CompactJson(arguments, 4000),
        };

        if (completion is not null)
        {
            entry["completedAtUtc"] = completion.Timestamp.UtcDateTime.ToString("O");
            entry["durationMs"] = DurationMs(startedAt, completion.Timestamp);
            entry["resultSucceeded"] = completion.Result.Succeeded;
            entry["resultSummary"] = TruncateForDiagnostics(completion.Result.Summary, 600);
            // The summary is stored twice: a 600-character preview and a 12000-character copy.
            entry["resultSummaryText"] = TruncateForDiagnostics(completion.Result.Summary, 12000);
            entry["resultErrorCode"] = completion.Result.ErrorCode;
            entry["resultError"] = TruncateForDiagnostics(completion.Result.Error, 600);
            entry["resultDataKeys"] = ResultDataKeys(completion.Result.Data);
            entry["resultDataJson"] = CompactJson(completion.Result.Data, 12000);
            entry["resultReplay"] = BuildToolResultReplay(completion.Result.ToolName, completion.Result.Data);
            entry["modelToolResultText"] = BuildModelToolResultText(completion.Result);
        }

        if (failure is not null)
        {
            entry["failedAtUtc"] = failure.Timestamp.UtcDateTime.ToString("O");
            entry["failureDurationMs"] = DurationMs(startedAt, failure.Timestamp);
            entry["failureErrorCode"] = failure.Error.Code;
            entry["failureError"] = TruncateForDiagnostics(failure.Error.Message, 600);
        }

        return entry;
    }

    /// <summary>
    /// Returns null for non-object data or when none of the listed properties are present. toolName
    /// is added after that check so it alone never makes a replay non-empty.
    /// </summary>
    private static JsonObject? BuildToolResultReplay(string toolName, JsonNode? data)
    {
        if (data is not JsonObject root)
        {
            return null;
        }

        var replay = new JsonObject();
        CopyTraceProperty(replay, root, "succeeded");
        CopyTraceProperty(replay, root, "action");
        CopyTraceProperty(replay, root, "returnedCount");
        CopyTraceProperty(replay, root, "nodeCount");
        CopyTraceProperty(replay, root, "guidance");

        if (root["page"] is JsonObject page)
        {
            replay["page"] = page.DeepClone();
        }

        if (root["node"] is JsonObject node)
        {
            replay["node"] = CompactTraceNode(node);
        }

        if (root["nodes"] is JsonArray nodes)
        {
            // Takes the first 12 object elements, skipping non-object items before counting and
            // dropping nodes that have none of the whitelisted keys afterwards, so fewer than 12
            // can result.
            replay["nodes"] = new JsonArray(nodes
                .OfType<JsonObject>()
                .Take(12)
                .Select(node => CompactTraceNode(node))
                .Where(node => node is not null)
                .Cast<JsonNode>()
                .ToArray());
        }

        if (root["verification"] is JsonObject verification)
        {
            replay["verification"] = CompactTraceVerification(verification);
        }

        if (root["execution"] is JsonObject execution)
        {
            // Always writes all three keys; any that the execution object lacks become JSON null.
            replay["execution"] = new JsonObject
            {
                ["succeeded"] = execution["succeeded"]?.DeepClone(),
                ["error"] = execution["error"]?.DeepClone(),
                ["errorCode"] = execution["errorCode"]?.DeepClone(),
            };
        }

        if (replay.Count == 0)
        {
            return null;
        }

        replay["toolName"] = toolName;
        return replay;
    }

    /// <summary>
    /// Produces a reduced copy with success, page, node count and at most 12 compacted nodes, or
    /// null when none of those are present.
    /// </summary>
    private static JsonObject? CompactTraceVerification(JsonObject verification)
    {
        var result = new JsonObject();
        CopyTraceProperty(result, verification, "succeeded");

        if (verification["page"] is JsonObject page)
        {
            result["page"] = page.DeepClone();
        }

        CopyTraceProperty(result, verification, "nodeCount");
        if (verification["nodes"] is JsonArray nodes)
        {
            result["nodes"] = new JsonArray(nodes
                .OfType<JsonObject>()
                .Take(12)
                .Select(node => CompactTraceNode(node))
                .Where(node => node is not null)
                .Cast<JsonNode>()
                .ToArray());
        }

        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Copies only the listed keys; a node with none of them yields null and is filtered out by the
    /// callers.
    /// </summary>
    private static JsonObject? CompactTraceNode(JsonObject node)
    {
        var result = new JsonObject();
        foreach (var key in new[]
        {
            "nodeId",
            "sourceKind",
            "scope",
            "sourcePath",
            "objectId",
            "selector",
            "route",
            "role",
            "kind",
            "intent",
            "name",
            "text",
            "visible",
            "disabled",
            "current",
            "actions",
            "metadata",
            "candidateRetrievalOnly",
            "matchScore",
            "matchEvidence",
        })
        {
            CopyTraceProperty(result, node, key);
        }

        return result.Count == 0 ? null : result;
    }

    private static void CopyTraceProperty(JsonObject target, JsonObject source, string key)
    {
        // An absent key is not written at all, while a key present with JSON null is copied as
        // null, so the callers' Count checks see it.
        if (source.TryGetPropertyValue(key, out var value))
        {
            // DeepClone is required because a JsonNode can have only one parent; attaching the
            // source node directly would throw.
            target[key] = value?.DeepClone();
        }
    }

    /// <summary>
    /// Serializes before truncating, so maxLength bounds the final text, which can be cut mid-token
    /// and no longer parse as JSON.
    /// </summary>
    private static string? CompactJson(JsonNode? node, int maxLength)
    {
        if (node is null)
        {
            return null;
        }

        try
        {
            // Relaxed escaping leaves non-ASCII and HTML-sensitive characters literal, keeping the
            // text readable and shorter before truncation.
            return TruncateForDiagnostics(node.ToJsonString(new System.Text.Json.JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }), maxLength);
        }
        catch (Exception ex)
        {
            // A serialization error becomes a placeholder naming the exception type, so one bad
            // payload does not break the whole trace.
            return $"<json unavailable: {ex.GetType().Name}>";
        }
    }
}
