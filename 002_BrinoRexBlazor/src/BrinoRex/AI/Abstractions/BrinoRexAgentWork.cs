namespace BrinoRex.AI.Abstractions;

/// <summary>Where an agent run stands.</summary>
public enum BrinoRexAgentRunStatus
{
    Pending,
    Queued,
    Ready,
    Running,
    Completed,
    Failed,
    Cancelled,
    Interrupted,
}

/// <summary>One run of an agent: its id, the agent and where it stands.</summary>
public sealed record BrinoRexAgentRun(string RunId, string AgentId, BrinoRexAgentRunStatus Status)
{
    /// <summary>The app (workspace instance) the run belongs to.</summary>
    public string? AppId { get; init; }
    /// <summary>A name the user gave the run.</summary>
    public string? Name { get; init; }
    /// <summary>A title taken from the run's first message.</summary>
    public string? Title { get; init; }
    /// <summary>The agent's display name when the run started.</summary>
    public string? AgentName { get; init; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>The run that started this one (a team member's run points at its lead's run).</summary>
    public string? ParentRunId { get; init; }
    /// <summary>The conversation (session) the run's turns belong to.</summary>
    public string? SessionId { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
}

/// <summary>Something the app did on a run's behalf (a capability ran, a team phase, a compaction …), logged beside the model's events.</summary>
public sealed record BrinoRexAgentAppActivityEvent(string TurnId, string Category, string Summary) : BrinoRexAgentEvent(TurnId)
{
    public string ActivityId { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>What happened, as a machine name (e.g. "tool-isolation-blocked"); defaults to the category.</summary>
    public string Name { get; init; } = Category;
    public string? Detail { get; init; }
    public string? FilePath { get; init; }
    public System.Text.Json.Nodes.JsonNode? Data { get; init; }
}

/// <summary>Starts agent runs and keeps their event logs.</summary>
public interface IBrinoRexAgentOrchestrator
{
    /// <summary>Raised when a run reaches Completed, Failed, Cancelled or Interrupted.</summary>
    event Action<BrinoRexAgentRun>? RunCompleted;

    /// <summary>The runs of an app (all runs when appId is null), newest first.</summary>
    Task<IReadOnlyList<BrinoRexAgentRun>> ListRunsAsync(string? appId = null, CancellationToken cancellationToken = default);

    Task<BrinoRexAgentRun?> GetRunAsync(string runId, CancellationToken cancellationToken = default);

    /// <summary>The events the run has produced so far, in order.</summary>
    Task<IReadOnlyList<BrinoRexAgentEvent>> ReplayAsync(string runId, CancellationToken cancellationToken = default);

    /// <summary>Where runs execute: in this process, or behind an agent gateway.</summary>
    BrinoRexAgentOrchestratorKind Kind => BrinoRexAgentOrchestratorKind.Local;

    /// <summary>Starts a run of the request's turn; the handle streams its events.</summary>
    Task<IBrinoRexAgentRunHandle> StartRunAsync(BrinoRexAgentRunRequest request, CancellationToken cancellationToken = default);

    /// <summary>Logs something the app did on the run's behalf beside the run's events.</summary>
    Task RecordAppActivityAsync(string runId, BrinoRexAgentAppActivityEvent activity, CancellationToken cancellationToken = default);
}

/// <summary>An orchestrator whose runs can be deleted with their event logs.</summary>
public interface IBrinoRexAgentRunDeletion
{
    Task DeleteRunAsync(string runId, CancellationToken cancellationToken = default);
}

/// <summary>Where an orchestrator runs the agents.</summary>
public enum BrinoRexAgentOrchestratorKind
{
    /// <summary>In this process, through the app's harnesses.</summary>
    Local,
    /// <summary>In an agent gateway process this host started.</summary>
    BrinoRexHostedAgentGateway,
    /// <summary>In a remote agent gateway.</summary>
    BrinoRexCloudAgentOrchestrator,
}

/// <summary>Whether a run is a conversation the user continues or a single answer.</summary>
public enum BrinoRexAgentExperienceMode
{
    Conversation,
    OneShot,
}

/// <summary>What to run: the app, the first turn and how the run is named.</summary>
public sealed record BrinoRexAgentRunRequest(string AppId, BrinoRexAgentTurnInput Input)
{
    public string? Name { get; init; }
    public string? AgentId { get; init; }
    public string? AgentName { get; init; }
    /// <summary>An earlier run this one continues.</summary>
    public string? PriorRunId { get; init; }
    public BrinoRexAgentExperienceMode ExperienceMode { get; init; } = BrinoRexAgentExperienceMode.Conversation;
}

/// <summary>A message sent into a running run.</summary>
public sealed record BrinoRexAgentSteerMessage(string Text, BrinoRexAgentSteerMode Mode);

/// <summary>A started run: its events as they come, its end, and the controls to steer or stop it.</summary>
public interface IBrinoRexAgentRunHandle
{
    string RunId { get; }

    /// <summary>The run as it stands now.</summary>
    BrinoRexAgentRun Run { get; }

    /// <summary>The run's events from its start; the stream ends when the run ends.</summary>
    IAsyncEnumerable<BrinoRexAgentEvent> Events { get; }

    /// <summary>Completes when the run has ended.</summary>
    Task Completion { get; }

    void Send(BrinoRexAgentSteerMessage message);

    void Cancel();
}

/// <summary>Where a work item (a mission handed to an agent) stands.</summary>
public enum BrinoRexWorkItemStatus
{
    Pending,
    Queued = Pending,
    Running,
    Active = Running,
    AwaitingReview,
    Accepted,
    Rejected,
    Cancelled,
}

/// <summary>Which review a work item waiting for review is in.</summary>
public enum BrinoRexWorkItemReviewStage
{
    None,
    AgentReview,
    HumanReview,
    Human = HumanReview,
    /// <summary>The agent review passed and the human review is next.</summary>
    Both,
}

public enum BrinoRexWorkItemReviewAttemptKind
{
    AgentPrecheck,
    AgentFinal,
    HumanFinal,
}

/// <summary>One review verdict on a work item's output.</summary>
public sealed record BrinoRexWorkItemReviewAttempt(
    BrinoRexWorkItemReviewAttemptKind Kind,
    bool Passed,
    DateTimeOffset At,
    string? ResolvedBy = null,
    string? Note = null);

public enum BrinoRexWorkItemInterventionKind
{
    Clarification,
    Decision,
    Review,
    Permission,
    FollowUpPlan,
}

public enum BrinoRexWorkItemInterventionStatus
{
    Open,
    Resolved,
    Cancelled,
}

/// <summary>A question the agent put to a human while working on an item.</summary>
public sealed record BrinoRexWorkItemIntervention(
    string InterventionId,
    BrinoRexWorkItemInterventionKind Kind,
    string Prompt,
    DateTimeOffset RequestedAt)
{
    public BrinoRexWorkItemInterventionStatus Status { get; init; } = BrinoRexWorkItemInterventionStatus.Open;
    /// <summary>Answers the human may pick from; empty for a free answer.</summary>
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    public string? Resolution { get; init; }
    public string? ResolvedBy { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
}

/// <summary>A mission handed to an agent, with its runs, reviews and interventions.</summary>
public sealed record BrinoRexAgentWorkItem(string WorkItemId, string AgentId, string Instructions, DateTimeOffset CreatedAt)
{
    public string? ExpectedOutput { get; init; }
    public string? InitiatorId { get; init; }
    public string? InitiatorName { get; init; }
    public BrinoRexWorkItemStatus Status { get; init; }
    public BrinoRexWorkItemReviewStage ReviewStage { get; init; }
    public int ReworkRound { get; init; }
    public string? Output { get; init; }
    public string? ReviewNote { get; init; }
    /// <summary>Runs started for the item, oldest first.</summary>
    public IReadOnlyList<string> RunIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<BrinoRexWorkItemReviewAttempt> Attempts { get; init; } = Array.Empty<BrinoRexWorkItemReviewAttempt>();
    public IReadOnlyList<BrinoRexWorkItemIntervention> Interventions { get; init; } = Array.Empty<BrinoRexWorkItemIntervention>();

    public bool HasOpenIntervention => Interventions.Any(i => i.Status == BrinoRexWorkItemInterventionStatus.Open);
}

/// <summary>The board of work items: read, judge and answer them.</summary>
public interface IBrinoRexAgentWorkboard
{
    /// <summary>Raised with the item after any change to it.</summary>
    event Action<BrinoRexAgentWorkItem>? Changed;

    Task<BrinoRexAgentWorkItem?> GetAsync(string workItemId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BrinoRexAgentWorkItem>> ListAsync(BrinoRexWorkItemStatus? status = null, CancellationToken cancellationToken = default);

    /// <summary>The human accepts the output of an item awaiting review.</summary>
    Task AcceptAsync(string workItemId, string? evidence = null, CancellationToken cancellationToken = default);

    /// <summary>The human rejects the output with a reason; the item goes back for rework.</summary>
    Task RejectAsync(string workItemId, string reason, CancellationToken cancellationToken = default);

    Task ResolveInterventionAsync(string workItemId, string interventionId, string resolution, CancellationToken cancellationToken = default);
}

/// <summary>The verdict a human gives on a pending tool call.</summary>
public enum BrinoRexPermissionVerdict
{
    Allow,
    Approve = Allow,
    ModifiedAllow,
    ApproveWithChanges = ModifiedAllow,
    Deny,
}

/// <summary>What a human may do with a pending tool call.</summary>
public enum BrinoRexPermissionAction
{
    Approve,
    Deny,
    ApproveForSession,
    RememberForSession = ApproveForSession,
    ApproveAlways,
    AlwaysAllow = ApproveAlways,
}

/// <summary>How a message sent while a run is going reaches the agent.</summary>
public enum BrinoRexAgentSteerMode
{
    /// <summary>Steers the current turn: the agent reads it at its next step.</summary>
    FollowUp,
    /// <summary>Queued as the next turn, after the current one finishes.</summary>
    AppendAfterCurrentTurn,
}
