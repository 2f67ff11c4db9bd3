using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Abstractions;

/// <summary>A tool as the model sees it: name, description and JSON schema of its arguments.</summary>
public sealed record BrinoRexToolDefinition(string Name, string Description, JsonElement Parameters)
{
    public bool IsReadOnly { get; init; }
    public BrinoRexToolRiskLevel RiskLevel { get; init; }
    public bool RequiresPermission { get; init; }
    public BrinoRexAgentSideEffect SideEffect { get; init; }
    public BrinoRexAgentCapabilityKind? CapabilityKind { get; init; }
    /// <summary>Route the agent must open before the tool runs (route-bound capabilities).</summary>
    public string? ActivationRoute { get; init; }
    public string? Visibility { get; init; }
    public IReadOnlyList<string> CapabilityDomains { get; init; } = Array.Empty<string>();
    public BrinoRexToolPlanningRole PlanningRole { get; init; }
}

/// <summary>A model's request to run one tool.</summary>
public sealed record BrinoRexToolCall(string Id, string ToolName, JsonObject? Arguments = null, BrinoRexToolCallContext? Context = null)
{
    /// <summary>Who asked (harness id, "mcp", a UI surface …).</summary>
    public string? RequestedBy { get; init; }
}

/// <summary>Where a call comes from: the session and turn it belongs to.</summary>
public sealed record BrinoRexToolCallContext(string? SessionId = null, string? TurnId = null)
{
    public string? AgentId { get; init; }
}

/// <summary>The outcome of a tool call.</summary>
public sealed record BrinoRexToolResult(string Id, string ToolName, bool Succeeded)
{
    public string? Summary { get; init; }
    public JsonNode? Data { get; init; }
    public string? Error { get; init; }
    /// <summary>Machine-readable failure class: NotFound, InvalidArguments, PermissionDenied, ApprovalRequired, ExecutionFailed …</summary>
    public string? ErrorCode { get; init; }
}

/// <summary>The tools offered for a turn.</summary>
public interface IBrinoRexToolRegistry
{
    IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input);

    BrinoRexToolDefinition? Find(string toolName);
}

/// <summary>Runs a tool call.</summary>
public interface IBrinoRexToolExecutor
{
    ValueTask<BrinoRexToolResult> ExecuteAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default);
}

/// <summary>Lists tools and runs calls through the permission policy.</summary>
public interface IBrinoRexToolDispatcher
{
    IReadOnlyList<BrinoRexToolDefinition> GetTools(BrinoRexAgentTurnInput input);

    ValueTask<BrinoRexToolResult> DispatchAsync(BrinoRexToolCall call, CancellationToken cancellationToken = default);
}

/// <summary>What the permission policy says about a call.</summary>
public enum BrinoRexPermissionDecisionKind
{
    Allow,
    RequireApproval,
    Deny,
}

public sealed record BrinoRexPermissionDecision(BrinoRexPermissionDecisionKind Kind, string? Reason = null)
{
    public static BrinoRexPermissionDecision Allow { get; } = new(BrinoRexPermissionDecisionKind.Allow);
}

/// <summary>Decides whether a tool call may run, needs the user's approval, or is refused.</summary>
public interface IBrinoRexAgentPermissionPolicy
{
    BrinoRexPermissionDecision Evaluate(BrinoRexToolDefinition tool, BrinoRexToolCall call);
}

/// <summary>A call held until the user approves or rejects it.</summary>
public sealed record BrinoRexPendingApproval(string Id, BrinoRexToolCall Call, BrinoRexToolDefinition Tool, string? Reason, DateTimeOffset CreatedAt);

/// <summary>Calls waiting for the user's approval.</summary>
public interface IBrinoRexPendingApprovalStore
{
    event Action? Changed;

    IReadOnlyList<BrinoRexPendingApproval> Pending { get; }

    BrinoRexPendingApproval Add(BrinoRexToolCall call, BrinoRexToolDefinition tool, string? reason);

    /// <summary>Removes and returns the approval, or null when none has that id.</summary>
    BrinoRexPendingApproval? Take(string approvalId);
}
