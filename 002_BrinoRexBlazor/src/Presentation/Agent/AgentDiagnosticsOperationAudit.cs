/*
 * Records AI virtual input actions, input sequences and component playground property changes as
 * diagnostics audit runs. Start builds a start request from optional request metadata and opens a
 * run through the audit service. Each Complete method then closes that run with a status string, a
 * summary, an error and a list of steps built from the results. Start returns null when there is
 * no audit service, and every Complete method does nothing when either the service or the run is
 * null, so callers can pass on whatever Start returned. The status is "succeeded", "partial" or
 * "failed"; a successful run is also marked "partial" when its operation metadata has the source
 * "ai-primitive".
 */
namespace BrinoRex.Blazor.Presentation.Agent;

using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.Core.Services.Diagnostics;

internal static class AgentDiagnosticsOperationAudit
{
    /// <summary>
    /// Web defaults give camelCase property names, so keys in the observation and timing nodes come
    /// out camelCase, for example ComponentName becomes "componentName".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static DiagnosticsOperationRun? Start(
        IDiagnosticsOperationAuditService? audit,
        DiagnosticsOperationRequestMetadata? metadata,
        string fallbackSummary,
        string? targetRoute = null)
    {
        // With no audit service this returns null, and the Complete methods then treat that null
        // run as nothing to record.
        return audit is null
            ? null
            : audit.Start(CreateStartRequest(metadata, fallbackSummary, targetRoute));
    }

    public static Task CompleteActionAsync(
        IDiagnosticsOperationAuditService? audit,
        DiagnosticsOperationRun? run,
        VirtualInputActionRequest request,
        VirtualInputActionResult result,
        string endpoint,
        CancellationToken cancellationToken = default)
    {
        if (audit is null || run is null)
        {
            return Task.CompletedTask;
        }

        // A single action always yields exactly one step, with id "action-1" and order index 0.
        return audit.CompleteAsync(
            run,
            new DiagnosticsOperationCompleteRequest(
                ResolveActionStatus(request, result),
                BuildActionSummary(request, result),
                result.Error,
                [CreateStep(request, result, 0, endpoint)]),
            cancellationToken);
    }

    public static Task CompleteSequenceAsync(
        IDiagnosticsOperationAuditService? audit,
        DiagnosticsOperationRun? run,
        VirtualInputSequenceRequest request,
        VirtualInputSequenceResult result,
        string endpoint,
        CancellationToken cancellationToken = default)
    {
        if (audit is null || run is null)
        {
            return Task.CompletedTask;
        }

        // Steps come from the executed results, or from the requested actions when nothing ran;
        // see CreateSteps.
        return audit.CompleteAsync(
            run,
            new DiagnosticsOperationCompleteRequest(
                ResolveSequenceStatus(request, result),
                BuildSequenceSummary(request, result),
                result.Error,
                CreateSteps(request, result, endpoint)),
            cancellationToken);
    }

    public static Task CompleteFailureAsync(
        IDiagnosticsOperationAuditService? audit,
        DiagnosticsOperationRun? run,
        string summary,
        string error,
        CancellationToken cancellationToken = default)
    {
        if (audit is null || run is null)
        {
            return Task.CompletedTask;
        }

        // Only status, summary and error are passed here, so a failure recorded this way carries
        // no step list.
        return audit.CompleteAsync(
            run,
            new DiagnosticsOperationCompleteRequest("failed", summary, error),
            cancellationToken);
    }

    public static Task CompleteNoActionSuccessAsync(
        IDiagnosticsOperationAuditService? audit,
        DiagnosticsOperationRun? run,
        string summary,
        CancellationToken cancellationToken = default)
    {
        if (audit is null || run is null)
        {
            return Task.CompletedTask;
        }

        // Records success with an explicitly empty step list, for work that finished without
        // running any input action.
        return audit.CompleteAsync(
            run,
            new DiagnosticsOperationCompleteRequest(
                "succeeded",
                summary,
                Steps: []),
            cancellationToken);
    }

    public static Task CompleteComponentPropertyMutationAsync(
        IDiagnosticsOperationAuditService? audit,
        DiagnosticsOperationRun? run,
        SxComponentPropertyMutationResult result,
        CancellationToken cancellationToken = default)
    {
        if (audit is null || run is null)
        {
            return Task.CompletedTask;
        }

        // Builds one step per mutation, numbered from "property-1". Each step copies the overall
        // Succeeded and Error, so a failed result marks every mutation step failed. For example,
        // two mutations give steps property-1 and property-2 with order indexes 0 and 1.
        var steps = result.Mutations
            .Select((mutation, index) => new DiagnosticsOperationAuditStep(
                StepId: $"property-{index + 1}",
                OrderIndex: index,
                ActionType: "set-property",
                TargetKind: "component-playground",
                Summary: $"Set {mutation.PropertyId} to {mutation.Value}.",
                Succeeded: result.Succeeded,
                Error: result.Error,
                Observation: JsonSerializer.SerializeToNode(new
                {
                    result.ComponentName,
                    result.Route,
                    propertyId = mutation.PropertyId,
                    value = mutation.Value,
                    requestedProperty = mutation.RequestedProperty,
                    requestedValue = mutation.RequestedValue
                }, JsonOptions)!,
                Timing: null,
                Endpoint: "agent://component-playground/set-property"))
            .ToArray();

        // The success summary counts the mutation steps, so two mutations give "Applied 2
        // component playground property mutation(s).".
        return audit.CompleteAsync(
            run,
            new DiagnosticsOperationCompleteRequest(
                result.Succeeded ? "succeeded" : "failed",
                result.Succeeded
                    ? $"Applied {steps.Length} component playground property mutation(s)."
                    : "Component playground property mutation failed.",
                result.Error,
                steps),
            cancellationToken);
    }

    private static DiagnosticsOperationStartRequest CreateStartRequest(
        DiagnosticsOperationRequestMetadata? metadata,
        string fallbackSummary,
        string? targetRoute)
    {
        // Metadata fields take priority. Without metadata, the source defaults to "ai", the prompt
        // summary to fallbackSummary and the route to the trimmed targetRoute, which is null if
        // blank. Token usage is always created, with every field null when metadata is null.
        return new DiagnosticsOperationStartRequest(
            TaskId: metadata?.TaskId,
            CorrelationId: metadata?.CorrelationId,
            Source: metadata?.Source ?? "ai",
            PromptSummary: metadata?.PromptSummary ?? fallbackSummary,
            TargetRoute: metadata?.TargetRoute ?? NormalizeBlank(targetRoute),
            Model: metadata?.Model,
            TokenUsage: new DiagnosticsOperationTokenUsage(
                metadata?.InputTokens,
                metadata?.OutputTokens,
                metadata?.ReasoningTokens,
                metadata?.TotalTokens,
                metadata?.CachedInputTokens,
                metadata?.EstimatedCost,
                metadata?.ModelRoundCount));
    }

    private static string BuildActionSummary(VirtualInputActionRequest request, VirtualInputActionResult result)
    {
        var actionType = request.TypeOrDefault();
        return result.Succeeded
            ? $"Executed AI virtual input action '{actionType}'."
            : $"AI virtual input action '{actionType}' failed.";
    }

    private static string BuildSequenceSummary(VirtualInputSequenceRequest request, VirtualInputSequenceResult result)
    {
        // The success message counts the requested actions, not the executed results.
        var requestedActionCount = request.Actions.Count;
        if (result.Succeeded)
        {
            return requestedActionCount == 1
                ? "Executed 1 AI virtual input action."
                : $"Executed {requestedActionCount} AI virtual input actions.";
        }

        // Example: three results with two succeeded and one failed give "partially completed with
        // 2 succeeded and 1 failed action(s)".
        if (IsPartial(result))
        {
            var successCount = result.Results.Count(step => step.Succeeded);
            var failedCount = result.Results.Count(step => !step.Succeeded);
            return $"AI virtual input sequence partially completed with {successCount} succeeded and {failedCount} failed action(s).";
        }

        // Reached when there are no results or when all results share one outcome. Zero failed
        // steps, for example with an empty result list, give the plain failure message.
        var executedFailedCount = result.Results.Count(step => !step.Succeeded);
        return executedFailedCount > 0
            ? $"AI virtual input sequence failed with {executedFailedCount} failed action(s)."
            : "AI virtual input sequence failed.";
    }

    private static string ResolveActionStatus(VirtualInputActionRequest request, VirtualInputActionResult result)
    {
        if (!result.Succeeded)
        {
            return "failed";
        }

        // A successful action whose operation source is "ai-primitive", in any letter case, is
        // reported as "partial" rather than "succeeded".
        return IsPrimitiveIntermediateOperation(request.Operation)
            ? "partial"
            : "succeeded";
    }

    private static string ResolveSequenceStatus(VirtualInputSequenceRequest request, VirtualInputSequenceResult result)
    {
        if (result.Succeeded)
        {
            // A successful sequence becomes "partial" if the sequence's own operation, or any
            // single action's operation, is marked "ai-primitive".
            return IsPrimitiveIntermediateOperation(request.Operation)
                || request.Actions.Any(action => IsPrimitiveIntermediateOperation(action.Operation))
                    ? "partial"
                    : "succeeded";
        }

        // A failed sequence is "partial" only when its results mix successes and failures;
        // all-failed or empty results give "failed".
        return IsPartial(result)
            ? "partial"
            : "failed";
    }

    private static bool IsPrimitiveIntermediateOperation(DiagnosticsOperationRequestMetadata? operation)
    {
        return string.Equals(operation?.Source, "ai-primitive", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPartial(VirtualInputSequenceResult result)
    {
        return result.Results.Count > 0 &&
               result.Results.Any(step => step.Succeeded) &&
               result.Results.Any(step => !step.Succeeded);
    }

    private static IReadOnlyList<DiagnosticsOperationAuditStep> CreateSteps(VirtualInputSequenceRequest request, VirtualInputSequenceResult result, string endpoint)
    {
        // When nothing executed, the steps mirror the requested actions so the audit still shows
        // what was asked for. Each of those steps carries the sequence-level error plus only its
        // id, order, type and target kind.
        if (result.Results.Count == 0)
        {
            return request.Actions
                .Select((action, index) => new DiagnosticsOperationAuditStep(
                    $"action-{index + 1}",
                    index,
                    action.TypeOrDefault(),
                    action.Target?.KindOrDefault(),
                    Error: result.Error,
                    Endpoint: endpoint))
                .ToArray();
        }

        // Results are paired with requested actions by position. A result beyond the request list
        // gets a null request, so its target kind comes only from the result, and its retry count
        // and skipped flag fall back to 0 and false.
        return result.Results
            .Select((stepResult, index) => CreateStep(index < request.Actions.Count ? request.Actions[index] : null, stepResult, index, endpoint))
            .ToArray();
    }

    /// <summary>
    /// Target kind prefers the result's own value and falls back to the request target. Duration,
    /// retry count and skipped flag are read from loosely typed dictionaries by the Resolve helpers
    /// below.
    /// </summary>
    private static DiagnosticsOperationAuditStep CreateStep(VirtualInputActionRequest? request, VirtualInputActionResult result, int index, string endpoint)
    {
        return new DiagnosticsOperationAuditStep(
            StepId: $"action-{index + 1}",
            OrderIndex: index,
            ActionType: result.ActionType,
            TargetKind: result.TargetKind ?? request?.Target?.KindOrDefault(),
            Summary: result.Summary,
            Succeeded: result.Succeeded,
            Error: result.Error,
            Observation: ToJsonNode(result.Observation),
            Timing: ToJsonNode(result.ActionTiming),
            Endpoint: endpoint,
            DurationMs: ResolveDurationMs(result.ActionTiming),
            RetryCount: ResolveIntOption(request, "retryCount"),
            Skipped: ResolveBoolOption(request, "skipped"));
    }

    private static JsonNode? ToJsonNode(Dictionary<string, object>? value)
    {
        return value is null ? null : JsonSerializer.SerializeToNode(value, JsonOptions);
    }

    private static double? ResolveDurationMs(Dictionary<string, object>? actionTiming)
    {
        // A missing timing dictionary or a missing "durationMs" key gives a null duration.
        if (actionTiming is null || !actionTiming.TryGetValue("durationMs", out var value))
        {
            return null;
        }

        // Accepts CLR numeric types and JSON number elements; for example, a JsonElement holding
        // 12.5 gives 12.5. Strings and any other types give null.
        return value switch
        {
            double double64 => double64,
            float single => single,
            int int32 => int32,
            long int64 => int64,
            decimal number => (double)number,
            JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var fromJson) => fromJson,
            _ => null
        };
    }

    private static int ResolveIntOption(VirtualInputActionRequest? request, string key)
    {
        if (request?.Options is null || !request.Options.TryGetValue(key, out var value))
        {
            return 0;
        }

        // Caps values at int.MaxValue and turns negative int values into 0. For example, long
        // 5000000000 gives int.MaxValue and double 2.6 rounds to 3. A JSON number that is not a
        // whole int32, such as 2.5, gives 0.
        return value switch
        {
            int int32 => Math.Max(0, int32),
            long int64 => int64 > int.MaxValue ? int.MaxValue : Math.Max(0, (int)int64),
            double double64 => double64 > int.MaxValue ? int.MaxValue : Math.Max(0, (int)Math.Round(double64)),
            JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var numeric) => Math.Max(0, numeric),
            _ => 0
        };
    }

    private static bool ResolveBoolOption(VirtualInputActionRequest? request, string key)
    {
        if (request?.Options is null || !request.Options.TryGetValue(key, out var value))
        {
            return false;
        }

        // Only a real bool or a JSON true/false is read; a string such as "true" gives false.
        return value switch
        {
            bool boolean => boolean,
            JsonElement element when element.ValueKind == JsonValueKind.True => true,
            JsonElement element when element.ValueKind == JsonValueKind.False => false,
            _ => false
        };
    }

    private static string? NormalizeBlank(string? value)
    {
        // Blank input becomes null and anything else is trimmed, so "  /home " becomes "/home".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
