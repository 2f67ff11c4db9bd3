/*
 * Builds diagnostic audit data for one agent run: how long the run took to reach its first tool
 * call and first diagnostics tool call, a JSON snapshot of the turn input, and checks that report
 * whether the latest diagnostics tool result failed. The timing and failure checks share
 * IsDiagnosticsUiAutomationToolName, which first canonicalizes each name through
 * CanonicalAgentToolName. BuildRunInputAudit composes the JSON from the metadata, prompt-section
 * and tool-surface builders, and the tool-surface builder calls BuildToolDefinitionAudit for each
 * tool. Failure detection reads the result's Succeeded flag first, then searches structured JSON
 * data, recursing into nested targetData objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation;

public sealed partial class SxAgentWorkspaceModel : SxComponentModel
{
    /// <summary>
    /// startMs is Unix epoch milliseconds, and events stamped earlier are ignored. The first
    /// started tool call is paired with the completion whose ToolCallId matches its Id ordinally,
    /// or with the earliest completion if none matches. Diagnostics tools are paired the same way.
    /// Example: a start 120 ms after the run start and its completion at 450 ms give elapsed values
    /// of 120 and 450 and a duration of 330.
    /// </summary>
    private static AgentRunEventTiming BuildAgentRunEventTiming(
        long startMs,
        IReadOnlyList<BrinoRexAgentEvent> events)
    {
        var runStart = DateTimeOffset.FromUnixTimeMilliseconds(startMs);
        // OrderBy is a stable sort, so events with equal timestamps keep their order in the list.
        var toolStarted = events
            .OfType<BrinoRexAgentToolCallStartedEvent>()
            .Where(agentEvent => agentEvent.Timestamp >= runStart)
            .OrderBy(agentEvent => agentEvent.Timestamp)
            .ToArray();
        var toolCompleted = events
            .OfType<BrinoRexAgentToolCallCompletedEvent>()
            .Where(agentEvent => agentEvent.Timestamp >= runStart)
            .OrderBy(agentEvent => agentEvent.Timestamp)
            .ToArray();
        var firstToolStarted = toolStarted.FirstOrDefault();
        // With no start event, the earliest completion is used on its own, so the tool name and
        // completion elapsed time can still be filled while the duration stays null.
        var firstToolCompleted = firstToolStarted is null
            ? toolCompleted.FirstOrDefault()
            : toolCompleted.FirstOrDefault(agentEvent =>
                string.Equals(agentEvent.Result.ToolCallId, firstToolStarted.ToolCall.Id, StringComparison.Ordinal)) ??
              toolCompleted.FirstOrDefault();

        // Takes the earliest diagnostics start by timestamp, which need not be the run's first
        // tool call.
        var firstDiagnosticsToolStarted = toolStarted
            .FirstOrDefault(agentEvent => IsDiagnosticsUiAutomationToolName(agentEvent.ToolCall.ToolName));
        var firstDiagnosticsToolCompleted = firstDiagnosticsToolStarted is null
            ? toolCompleted.FirstOrDefault(agentEvent => IsDiagnosticsUiAutomationToolName(agentEvent.Result.ToolName))
            : toolCompleted.FirstOrDefault(agentEvent =>
                  string.Equals(agentEvent.Result.ToolCallId, firstDiagnosticsToolStarted.ToolCall.Id, StringComparison.Ordinal)) ??
              toolCompleted.FirstOrDefault(agentEvent => IsDiagnosticsUiAutomationToolName(agentEvent.Result.ToolName));

        // The tool name comes from the start event when there is one, otherwise from the
        // completion. Missing or out-of-order timestamps turn the matching numbers into null
        // rather than negative values.
        return new AgentRunEventTiming(
            firstToolStarted?.ToolCall.ToolName ?? firstToolCompleted?.Result.ToolName,
            ElapsedMs(runStart, firstToolStarted?.Timestamp),
            ElapsedMs(runStart, firstToolCompleted?.Timestamp),
            DurationMs(firstToolStarted?.Timestamp, firstToolCompleted?.Timestamp),
            firstDiagnosticsToolStarted?.ToolCall.ToolName ?? firstDiagnosticsToolCompleted?.Result.ToolName,
            ElapsedMs(runStart, firstDiagnosticsToolStarted?.Timestamp),
            ElapsedMs(runStart, firstDiagnosticsToolCompleted?.Timestamp),
            DurationMs(firstDiagnosticsToolStarted?.Timestamp, firstDiagnosticsToolCompleted?.Timestamp));
    }

    /// <summary>
    /// A null input yields only available:false.
    /// </summary>
    private static JsonObject BuildRunInputAudit(BrinoRexAgentTurnInput? input)
    {
        if (input is null)
            return new JsonObject { ["available"] = false };
        // userMessageLength counts the full content even though the preview is cut at 1000
        // characters. The nullable IncludeToolSchemasInPrompt is converted explicitly so that an
        // unset value stays JSON null.
        return new JsonObject
        {
            ["available"] = true,
            ["sessionId"] = input.SessionId,
            ["turnId"] = input.TurnId,
            ["harnessId"] = input.HarnessId,
            ["providerId"] = input.ProviderId,
            ["modelId"] = input.ModelId,
            ["agentId"] = input.AgentId,
            ["userMessageLength"] = input.UserMessage.Content?.Length ?? 0,
            ["userMessagePreview"] = TruncateRawForDiagnostics(input.UserMessage.Content, 1000),
            ["metadata"] = BuildMetadataAudit(input.Metadata),
            ["contextOptions"] = new JsonObject
            {
                ["maxHistoryMessages"] = input.ContextOptions.MaxHistoryMessages,
                ["includeToolSchemas"] = input.ContextOptions.IncludeToolSchemas,
                ["includeAttachmentSummaries"] = input.ContextOptions.IncludeAttachmentSummaries,
                ["includeToolSchemasInPrompt"] = input.ContextOptions.IncludeToolSchemasInPrompt is null
                    ? null
                    : JsonValue.Create(input.ContextOptions.IncludeToolSchemasInPrompt.Value),
                ["maxInputTokensOverride"] = input.ContextOptions.MaxInputTokensOverride,
                ["maxModelTools"] = input.ContextOptions.MaxModelTools,
                ["requiredModelToolName"] = input.ContextOptions.RequiredModelToolName
            },
            ["systemPromptSections"] = new JsonArray(input.SystemPromptSections
                .Select(BuildPromptSectionAudit)
                .Cast<JsonNode?>()
                .ToArray()),
            ["toolSurface"] = BuildRunToolSurfaceAudit(input),
            ["guidance"] = "This is an audit of host-provided hidden harness/context for this run. It is evidence only; it must not be used as natural-language route or action rules."
        };
    }

    /// <summary>
    /// Keys are sorted ordinally so the output does not depend on dictionary order. Each value is
    /// deep-cloned because a JsonNode can have only one parent, and attaching a node that already
    /// has a parent throws.
    /// </summary>
    private static JsonObject BuildMetadataAudit(IReadOnlyDictionary<string, JsonNode?> metadata)
    {
        var result = new JsonObject();
        foreach (var pair in metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            result[pair.Key] = pair.Value?.DeepClone();
        return result;
    }

    private static JsonObject BuildPromptSectionAudit(BrinoRexPromptSection section)
    {
        // Null content is treated as empty, giving a length of 0 and contentTruncated false.
        var content = section.Content ?? string.Empty;
        // contentTruncated is true only above 8000 characters, so content of exactly 8000
        // characters reports false.
        return new JsonObject
        {
            ["id"] = section.Id,
            ["title"] = section.Title,
            ["order"] = section.Order,
            ["isEnabled"] = section.IsEnabled,
            ["contentLength"] = content.Length,
            ["contentTruncated"] = content.Length > 8000,
            ["contentText"] = TruncateRawForDiagnostics(content, 8000)
        };
    }

    /// <summary>
    /// Only tools whose Visibility includes the Model flag are kept; HasFlag is true even when
    /// other bits are also set. They are sorted ordinally by name and only the first 80 are
    /// serialized, while toolCount reports all of them. For example, 95 tools give 80 entries,
    /// toolCount 95 and truncated true. The truncated key appears only on this success path.
    /// </summary>
    private static JsonObject BuildRunToolSurfaceAudit(BrinoRexAgentTurnInput input)
    {
        if (input.ToolSurface is null)
            return new JsonObject
            {
                ["available"] = false,
                ["toolCount"] = 0,
                ["tools"] = new JsonArray()
            };

        // Any exception raised while listing or describing the tools becomes an available:false
        // object carrying the exception type name and its message cut to 240 characters, so the
        // audit itself does not throw here.
        try
        {
            var tools = input.ToolSurface.GetTools(input)
                .Where(tool => tool.Visibility.HasFlag(BrinoRexToolVisibility.Model))
                .OrderBy(tool => tool.Name, StringComparer.Ordinal)
                .ToArray();
            return new JsonObject
            {
                ["available"] = true,
                ["toolCount"] = tools.Length,
                ["tools"] = new JsonArray(tools.Take(80).Select(BuildToolDefinitionAudit).Cast<JsonNode?>().ToArray()),
                ["truncated"] = tools.Length > 80
            };
        }
        catch (Exception ex)
        {
            return new JsonObject
            {
                ["available"] = false,
                ["toolCount"] = 0,
                ["error"] = ex.GetType().Name,
                ["message"] = TruncateForDiagnostics(ex.Message, 240)
            };
        }
    }

    /// <summary>
    /// Enums are rendered with ToString, and a null CapabilityKind stays null. parameterSchemaKeys
    /// lists only the schema's top-level property names, not their definitions.
    /// </summary>
    private static JsonObject BuildToolDefinitionAudit(BrinoRexToolDefinition tool)
    {
        return new JsonObject
        {
            ["name"] = tool.Name,
            ["description"] = TruncateForDiagnostics(tool.Description, 500),
            ["isReadOnly"] = tool.IsReadOnly,
            ["riskLevel"] = tool.RiskLevel.ToString(),
            ["requiresPermission"] = tool.RequiresPermission,
            ["sideEffect"] = tool.SideEffect.ToString(),
            ["capabilityKind"] = tool.CapabilityKind?.ToString(),
            ["planningRole"] = tool.PlanningRole.ToString(),
            ["activationRoute"] = tool.ActivationRoute,
            ["capabilityDomains"] = new JsonArray(tool.CapabilityDomains.Select(domain => (JsonNode?)JsonValue.Create(domain)).ToArray()),
            ["parameterSchemaKeys"] = tool.ParametersSchema is null
                ? new JsonArray()
                : new JsonArray(tool.ParametersSchema.Select(pair => (JsonNode?)JsonValue.Create(pair.Key)).ToArray())
        };
    }

    /// <summary>
    /// Uses the same Model-visibility filter as BuildRunToolSurfaceAudit but without the 80-tool
    /// cap. Any exception returns 0, the same as a missing surface, so a 0 does not tell those
    /// cases apart.
    /// </summary>
    private static int CountRunToolSurfaceTools(BrinoRexAgentTurnInput? input)
    {
        if (input?.ToolSurface is null)
            return 0;
        try
        {
            return input.ToolSurface.GetTools(input)
                .Count(tool => tool.Visibility.HasFlag(BrinoRexToolVisibility.Model));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns null for a null input or a missing key. A JSON string value is returned as its text,
    /// and any other node as its JSON text (the number 5 becomes "5"). Both are cut to 240
    /// characters.
    /// </summary>
    private static string? ReadMetadataString(BrinoRexAgentTurnInput? input, string key)
    {
        if (input?.Metadata.TryGetValue(key, out var value) != true)
            return null;
        return value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text)
            ? TruncateForDiagnostics(text, 240)
            : TruncateForDiagnostics(value?.ToJsonString(), 240);
    }

    /// <summary>
    /// Returns null when there is no end or it precedes the start. Otherwise it rounds with
    /// Math.Round's default midpoint-to-even rule, so 120.6 ms becomes 121 and 0.5 ms becomes 0.
    /// </summary>
    private static long? ElapsedMs(DateTimeOffset start, DateTimeOffset? end)
    {
        if (!end.HasValue || end.Value < start)
            return null;
        return Math.Max(0, (long)Math.Round((end.Value - start).TotalMilliseconds));
    }

    /// <summary>
    /// Same rule as ElapsedMs, but here either endpoint may be missing, and a missing endpoint
    /// gives null.
    /// </summary>
    private static long? DurationMs(DateTimeOffset? start, DateTimeOffset? end)
    {
        if (!start.HasValue || !end.HasValue || end.Value < start.Value)
            return null;
        return Math.Max(0, (long)Math.Round((end.Value - start.Value).TotalMilliseconds));
    }

    /// <summary>
    /// Matching runs on the canonical name, so a "brinorex." prefix, surrounding whitespace and
    /// letter case do not matter. Any name containing "diag" matches, which already covers
    /// "diagnostic".
    /// </summary>
    private static bool IsDiagnosticsUiAutomationToolName(string? toolName)
    {
        // A null or whitespace name canonicalizes to null and never matches.
        toolName = CanonicalAgentToolName(toolName);
        if (string.IsNullOrWhiteSpace(toolName))
            return false;
        // Apart from the substring checks, each listed name must match the whole canonical name,
        // so "navigate-to-page-x" does not match.
        return toolName.Contains("diag", StringComparison.OrdinalIgnoreCase) ||
               toolName.Contains("diagnostic", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "run-diagnostics-ui-task", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "get-agent-operating-context", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "navigate-to-page", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "get-operable-path-cache", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "get-operable-outline", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "browse-operable-scope", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "query-operable-graph", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "get-operable-node", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "execute-operable-action", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "report-task-outcome", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "available-pages", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "available-agent-objects", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "navigate-back", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "list-agent-tools", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "invoke-agent-tool", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "list-virtual-input-targets", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "get-virtual-input-interaction-map", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "execute-virtual-input-action", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(toolName, "execute-virtual-input-sequence", StringComparison.OrdinalIgnoreCase);
    }

    private static string? CanonicalAgentToolName(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
            return null;
        var trimmed = toolName.Trim();
        // Strips the prefix case-insensitively, so "BrinoRex.navigate-back" becomes
        // "navigate-back". Whitespace-only input yields null.
        return trimmed.StartsWith("brinorex.", StringComparison.OrdinalIgnoreCase)
            ? trimmed["brinorex.".Length..]
            : trimmed;
    }

    /// <summary>
    /// Data is inspected only when it is a JSON object. Arrays, scalar values or null data with
    /// Succeeded true count as success.
    /// </summary>
    private static bool ToolResultIndicatesFailure(BrinoRexToolResult result)
    {
        if (!result.Succeeded)
            return true;
        return result.Data is JsonObject jsonObject && StructuredResultIndicatesFailure(jsonObject);
    }

    /// <summary>
    /// Scans from the newest event backwards, so only the most recent diagnostics failure or
    /// completion decides the result; other events are skipped. For example, a failed diagnostics
    /// completion followed by a later successful one yields false. With no diagnostics events the
    /// result is false.
    /// </summary>
    private static bool LastDiagnosticsToolResultIndicatesFailure(IReadOnlyList<BrinoRexAgentEvent> events)
    {
        for (var index = events.Count - 1; index >= 0; index--)
        {
            switch (events[index])
            {
                case BrinoRexAgentToolCallFailedEvent failed when IsDiagnosticsUiAutomationToolName(failed.ToolName):
                    return true;
                case BrinoRexAgentToolCallCompletedEvent completed when IsDiagnosticsUiAutomationToolName(completed.Result.ToolName):
                    return ToolResultIndicatesFailure(completed.Result);
            }
        }

        return false;
    }

    /// <summary>
    /// A flag counts only when it is present and is a JSON boolean false; a string "false" or a
    /// number is ignored. Both casings of succeeded are checked. targetData objects are searched
    /// recursively at any depth.
    /// </summary>
    private static bool StructuredResultIndicatesFailure(JsonObject data)
    {
        if (TryReadBool(data, "succeeded", out var succeeded) && !succeeded)
            return true;
        if (TryReadBool(data, "Succeeded", out var succeededPascal) && !succeededPascal)
            return true;
        if (TryReadBool(data, "targetSucceeded", out var targetSucceeded) && !targetSucceeded)
            return true;
        return data["targetData"] is JsonObject targetData && StructuredResultIndicatesFailure(targetData);
    }

    /// <summary>
    /// value is reset to false so it is defined on every path. Callers test the return value before
    /// trusting it, so a missing or non-boolean key never reads as a false flag.
    /// </summary>
    private static bool TryReadBool(JsonObject data, string key, out bool value)
    {
        value = false;
        return data.TryGetPropertyValue(key, out var node) &&
               node is JsonValue jsonValue &&
               jsonValue.TryGetValue<bool>(out value);
    }
}
