using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Who asked for an operation and what it cost; carried on virtual input requests so the audit run
/// can name its task, source and model usage.
/// </summary>
public sealed record DiagnosticsOperationRequestMetadata(
    string? TaskId = null,
    string? CorrelationId = null,
    string? Source = null,
    string? PromptSummary = null,
    string? TargetRoute = null,
    string? Model = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    int? ReasoningTokens = null,
    int? TotalTokens = null,
    int? CachedInputTokens = null,
    decimal? EstimatedCost = null,
    int? ModelRoundCount = null);

/// <summary>Model token usage of one audited operation; every field is optional.</summary>
public sealed record DiagnosticsOperationTokenUsage(
    int? InputTokens = null,
    int? OutputTokens = null,
    int? ReasoningTokens = null,
    int? TotalTokens = null,
    int? CachedInputTokens = null,
    decimal? EstimatedCost = null,
    int? ModelRoundCount = null)
{
    public static DiagnosticsOperationTokenUsage Empty { get; } = new();
}

public sealed record DiagnosticsOperationStartRequest(
    string? TaskId = null,
    string? CorrelationId = null,
    string? Source = null,
    string? PromptSummary = null,
    string? TargetRoute = null,
    string? Model = null,
    DiagnosticsOperationTokenUsage? TokenUsage = null);

/// <summary>
/// How an operation ended. Status is one of "succeeded", "partial", "failed" or "cancelled"; a null
/// <see cref="Steps"/> keeps no step list.
/// </summary>
public sealed record DiagnosticsOperationCompleteRequest(
    string Status,
    string? Summary = null,
    string? Error = null,
    IReadOnlyList<DiagnosticsOperationAuditStep>? Steps = null);

/// <summary>One step (an input action, a property change …) of an audited operation.</summary>
public sealed record DiagnosticsOperationAuditStep(
    string StepId,
    int OrderIndex,
    string ActionType,
    string? TargetKind,
    string? Summary = null,
    bool Succeeded = false,
    string? Error = null,
    JsonNode? Observation = null,
    JsonNode? Timing = null,
    string? Endpoint = null,
    double? DurationMs = null,
    int RetryCount = 0,
    bool Skipped = false)
{
    public string Id => StepId;

    public int Index => OrderIndex;
}

/// <summary>A started, not yet completed operation, handed back by <see cref="IDiagnosticsOperationAuditService.Start"/>.</summary>
public sealed record DiagnosticsOperationRun(
    string Id,
    string? TaskId,
    string? CorrelationId,
    string Source,
    string? PromptSummary,
    string? TargetRoute,
    string? Model,
    DiagnosticsOperationTokenUsage Tokens,
    DateTime StartedAtUtc);

/// <summary>A completed operation as the audit keeps it.</summary>
public sealed record DiagnosticsOperationAuditRecord(
    string Id,
    string TaskId,
    string CorrelationId,
    string Status,
    string Source,
    string? Summary,
    string? Error,
    string? PromptSummary,
    string? TargetRoute,
    string? Model,
    DiagnosticsOperationTokenUsage Tokens,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    double DurationMs,
    IReadOnlyList<DiagnosticsOperationAuditStep> Steps,
    bool IsRead,
    bool IsDismissed)
{
    public string OperationId => Id;

    /// <summary>The capability (task) the operation ran.</summary>
    public string CapabilityId => TaskId;

    /// <summary>The action type of the step that failed, when one did.</summary>
    public string? ErrorCode => Steps.LastOrDefault(step => !step.Succeeded && !step.Skipped)?.ActionType;
}

/// <summary>
/// The newest records (newest first), the record the message bar shows (the newest one not
/// dismissed) and how many records are unread.
/// </summary>
public sealed record DiagnosticsOperationNotificationSnapshot(
    IReadOnlyList<DiagnosticsOperationAuditRecord> Records,
    DiagnosticsOperationAuditRecord? ActiveMessageBar,
    int UnreadCount);

/// <summary>Records AI and diagnostics operations and the notice shown for the latest one.</summary>
public interface IDiagnosticsOperationAuditService
{
    event Action? Changed;

    DiagnosticsOperationRun Start(DiagnosticsOperationStartRequest request);

    Task CompleteAsync(DiagnosticsOperationRun run, DiagnosticsOperationCompleteRequest request, CancellationToken cancellationToken = default);

    DiagnosticsOperationNotificationSnapshot GetSnapshot(int maxRecords = 20);

    /// <summary>Marks one record read; returns false for an unknown id.</summary>
    bool MarkRead(string id);

    /// <summary>
    /// Hides the message bar of record <paramref name="id"/>, or of the active record when it is
    /// null; <paramref name="dismissedBy"/> names who dismissed it. Returns false when there was
    /// nothing to dismiss.
    /// </summary>
    bool DismissMessageBar(string? id, string dismissedBy, bool markRead);
}
