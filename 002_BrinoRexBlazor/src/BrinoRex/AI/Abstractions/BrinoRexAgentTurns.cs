using System.Text.Json.Nodes;

namespace BrinoRex.AI.Abstractions;

public enum BrinoRexAgentRole
{
    System,
    User,
    Assistant,
    Tool,
}

/// <summary>One message of a conversation. A Tool message answers <see cref="ToolCallId"/>; an assistant message may carry tool calls.</summary>
public sealed record BrinoRexAgentMessage(
    BrinoRexAgentRole Role,
    string Content,
    string? ToolCallId = null,
    IReadOnlyList<BrinoRexToolCall>? ToolCalls = null);

/// <summary>How the context of a turn is assembled.</summary>
public sealed record BrinoRexContextAssemblyOptions
{
    public bool IncludeToolSchemas { get; init; } = true;

    /// <summary>How many earlier messages go with the turn; 0 sends only the new message.</summary>
    public int MaxHistoryMessages { get; init; } = 20;

    public bool IncludeAttachmentSummaries { get; init; } = true;

    /// <summary>Whether the tool schemas are also written into the system prompt; null lets the harness decide.</summary>
    public bool? IncludeToolSchemasInPrompt { get; init; }

    public int? MaxInputTokensOverride { get; init; }

    /// <summary>At most this many tools are offered to the model; null offers all.</summary>
    public int? MaxModelTools { get; init; }

    /// <summary>A tool the model must call in this turn; it is offered first.</summary>
    public string? RequiredModelToolName { get; init; }
}

/// <summary>A user's turn as the caller hands it in.</summary>
public sealed record BrinoRexAgentTurnInput(string SessionId, BrinoRexAgentMessage UserMessage)
{
    public string TurnId { get; init; } = Guid.NewGuid().ToString("N");
    public string? AgentId { get; init; }
    public string? HarnessId { get; init; }
    public string? ProviderId { get; init; }
    public string? ModelId { get; init; }
    public BrinoRexContextAssemblyOptions ContextOptions { get; init; } = new();
    public IReadOnlyDictionary<string, JsonNode?> Metadata { get; init; } = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
    /// <summary>Blocks of system prompt the turn carries, placed by their order.</summary>
    public IReadOnlyList<BrinoRexPromptSection> SystemPromptSections { get; init; } = Array.Empty<BrinoRexPromptSection>();
    /// <summary>Tools of this turn; null uses the harness's dispatcher.</summary>
    public IBrinoRexToolRegistry? ToolSurface { get; init; }
}

/// <summary>A turn with its context assembled: system prompt, messages and tools, ready for a harness.</summary>
public sealed record BrinoRexPreparedAgentTurn(
    string TurnId,
    BrinoRexAgentTurnInput Input,
    string SystemPrompt,
    IReadOnlyList<BrinoRexAgentMessage> Messages,
    IReadOnlyList<BrinoRexToolDefinition> Tools);

public sealed record BrinoRexAgentError(string Message, string? Code = null)
{
    public string? Details { get; init; }
}

/// <summary>Tokens (and cost, when known) a turn used.</summary>
public sealed record BrinoRexAgentUsage(long? InputTokens, long? OutputTokens)
{
    public long? ReasoningTokens { get; init; }
    public decimal? EstimatedCostUsd { get; init; }
}

public enum BrinoRexAgentTurnStatus
{
    Completed,
    Failed,
    Cancelled,
}

public sealed record BrinoRexAgentTurnResult(string TurnId, string SessionId, BrinoRexAgentTurnStatus Status)
{
    public BrinoRexAgentMessage? Message { get; init; }
    public IReadOnlyList<BrinoRexToolResult> ToolResults { get; init; } = Array.Empty<BrinoRexToolResult>();
    public BrinoRexAgentError? Error { get; init; }
    public BrinoRexAgentUsage? Usage { get; init; }
}

/// <summary>Something that happened during a turn, streamed by a harness.</summary>
public abstract record BrinoRexAgentEvent(string TurnId)
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset OccurredAtUtc => Timestamp.ToUniversalTime();
}

public sealed record BrinoRexAgentTextDeltaEvent(string TurnId, string Delta) : BrinoRexAgentEvent(TurnId);

public sealed record BrinoRexAgentReasoningDeltaEvent(string TurnId, string Delta) : BrinoRexAgentEvent(TurnId);

public sealed record BrinoRexAgentMessageCompletedEvent(string TurnId, BrinoRexAgentMessage Message) : BrinoRexAgentEvent(TurnId);

public sealed record BrinoRexAgentToolCallStartedEvent(string TurnId, BrinoRexToolCall Call) : BrinoRexAgentEvent(TurnId)
{
    public BrinoRexToolCall ToolCall => Call;
    public string ToolName => Call.ToolName;
}

public sealed record BrinoRexAgentToolCallCompletedEvent(string TurnId, BrinoRexToolResult Result) : BrinoRexAgentEvent(TurnId)
{
    public bool Success => Result.Succeeded;
    public string ToolName => Result.ToolName;
    public string ToolCallId => Result.ToolCallId;
    /// <summary>The error of a failed call, else its summary.</summary>
    public string? Message => Result.Succeeded ? Result.Summary : Result.Error ?? Result.Summary;
}

public sealed record BrinoRexAgentToolCallFailedEvent(string TurnId, string CallId, string ToolName, BrinoRexAgentError Error) : BrinoRexAgentEvent(TurnId)
{
    public string ToolCallId => CallId;
    public string Message => Error.Message;
}

public sealed record BrinoRexAgentPermissionRequestedEvent(string TurnId, BrinoRexPendingApproval Approval) : BrinoRexAgentEvent(TurnId)
{
    public BrinoRexPendingApproval Request => Approval;
    public string PermissionRequestId => Approval.Id;
    /// <summary>What the call would do: the side effect of the tool asking.</summary>
    public Capabilities.BrinoRexAgentSideEffect PermissionKind => Approval.Tool.SideEffect;
    public string Prompt => string.IsNullOrWhiteSpace(Approval.Reason) ? Approval.Title : $"{Approval.Title}: {Approval.Reason}";
}

public sealed record BrinoRexAgentTurnCompletedEvent(string TurnId, BrinoRexAgentTurnResult Result) : BrinoRexAgentEvent(TurnId)
{
    public BrinoRexAgentUsage? Usage => Result.Usage;
}

public sealed record BrinoRexAgentTurnFailedEvent(string TurnId, BrinoRexAgentError Error) : BrinoRexAgentEvent(TurnId);

public sealed record BrinoRexAgentTurnCancelledEvent(string TurnId, string? Reason) : BrinoRexAgentEvent(TurnId);

/// <summary>What a harness factory gets to build a harness: provider, endpoint, key, model, CLI path …</summary>
public sealed record BrinoRexAgentHarnessContext
{
    public string? HarnessId { get; init; }
    public string? ProviderId { get; init; }
    public Uri? Endpoint { get; init; }
    public string? ApiKey { get; init; }
    public string? Model { get; init; }
    public string? CommandPath { get; init; }
    public string? WorkingDirectory { get; init; }
    public string? McpEndpointUrl { get; init; }
    public IBrinoRexToolDispatcher? ToolDispatcher { get; init; }
    /// <summary>Gateway token (OpenClaw).</summary>
    public string? Token { get; init; }
    /// <summary>Agent the gateway runs the turn on (OpenClaw).</summary>
    public string? AgentId { get; init; }
    /// <summary>Lets the OpenClaw harness reach a gateway that is not on this machine.</summary>
    public bool DangerouslyAllowRemote { get; init; }
    public BrinoRex.Core.Services.AiAgentPermissionMode PermissionMode { get; init; }
}

/// <summary>Runs prepared turns against one backend (a chat model, an agent CLI …).</summary>
public interface IBrinoRexAgentHarness
{
    string Id { get; }

    bool Supports(BrinoRexAgentHarnessContext context);

    IAsyncEnumerable<BrinoRexAgentEvent> RunAsync(BrinoRexPreparedAgentTurn turn, CancellationToken cancellationToken = default);
}
