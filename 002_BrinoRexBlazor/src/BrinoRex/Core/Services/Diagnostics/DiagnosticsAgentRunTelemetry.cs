namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>One finished agent run as the run telemetry records it: timing, backend, route and counts.</summary>
public sealed record DiagnosticsAgentRunTelemetryAppendRequest(
    string RunId,
    string AppId,
    string SessionId,
    string? UserGoal,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc,
    long DurationMs,
    long DataAsOfUtcMs,
    long? ModelPlanningLatencyMs,
    string? HarnessId,
    string? ProviderId,
    string? ModelId,
    string? RoutedProviderId,
    string? RoutedModelId,
    string RoutePolicy,
    string? RouteDegradeReason,
    string? TerminalStatus,
    string? ErrorMessage,
    int EventCount,
    int ToolCallCount,
    int ToolCompletedCount,
    int ToolFailedCount,
    int DiagnosticsToolCallCount,
    int PermissionRequestCount,
    int AppActivityCount,
    long InputTokens,
    long OutputTokens,
    long? ReasoningTokens,
    long TotalTokens,
    decimal? CostUsd,
    int DiagnosticsOperationFailedCount);

/// <summary>Keeps the telemetry of finished agent runs.</summary>
public interface IDiagnosticsAgentRunTelemetryService
{
    void Append(DiagnosticsAgentRunTelemetryAppendRequest request);
}

/// <summary>The diagnostics HTTP endpoint of this host: the port it listens on, when it runs.</summary>
public interface IDiagnosticsEndpointService
{
    int? CurrentPort { get; }
}
