using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.AI.Abstractions;

/// <summary>A tool as the model sees it: name, description and JSON schema of its arguments.</summary>
public sealed record BrinoRexToolDefinition(string Name, string Description, JsonElement Parameters)
{
    /// <summary>A tool whose argument schema is set as a JSON object through <see cref="ParametersSchema"/>.</summary>
    public BrinoRexToolDefinition(string name, string description) : this(name, description, JsonSerializer.SerializeToElement(new { type = "object" })) { }

    /// <summary>The argument schema as a JSON object (the same schema as <see cref="Parameters"/>).</summary>
    public JsonObject? ParametersSchema { get => JsonNode.Parse(Parameters.GetRawText()) as JsonObject; init => Parameters = JsonSerializer.SerializeToElement(value ?? new JsonObject()); }
    public bool IsReadOnly { get; init; }
    public BrinoRexToolRiskLevel RiskLevel { get; init; }
    public bool RequiresPermission { get; init; }
    public BrinoRexAgentSideEffect SideEffect { get; init; }
    public BrinoRexAgentCapabilityKind? CapabilityKind { get; init; }
    /// <summary>Route the agent must open before the tool runs (route-bound capabilities).</summary>
    public string? ActivationRoute { get; init; }
    public BrinoRexToolVisibility Visibility { get; init; } = BrinoRexToolVisibility.Always;
    public IReadOnlyList<string> CapabilityDomains { get; init; } = Array.Empty<string>();
    public BrinoRexToolPlanningRole PlanningRole { get; init; }
}

/// <summary>A model's request to run one tool.</summary>
public sealed record BrinoRexToolCall(string Id, string ToolName, JsonObject? Arguments = null, BrinoRexToolCallContext? Context = null)
{
    /// <summary>Who asked (harness id, "mcp", a UI surface …).</summary>
    public string? RequestedBy { get; init; }

    public string Name => ToolName;
}

/// <summary>Where a call comes from: the session and turn it belongs to.</summary>
public sealed record BrinoRexToolCallContext(string? SessionId = null, string? TurnId = null)
{
    public string? AgentId { get; init; }
}

/// <summary>The outcome of a tool call.</summary>
public sealed record BrinoRexToolResult(string Id, string ToolName, bool Succeeded)
{
    /// <summary>The call this result answers (same as <see cref="Id"/>).</summary>
    public string ToolCallId => Id;
    public string? Summary { get; init; }
    public JsonNode? Data { get; set; }
    public string? Error { get; init; }
    /// <summary>Machine-readable failure class: NotFound, InvalidArguments, PermissionDenied, ApprovalRequired, ExecutionFailed …</summary>
    public string? ErrorCode { get; init; }

    /// <summary>A result carrying a JSON payload; it failed when the payload says "succeeded": false.</summary>
    public static BrinoRexToolResult FromJson(JsonObject payload) => new(string.Empty, string.Empty, payload["succeeded"]?.GetValueKind() != JsonValueKind.False) { Data = payload };

    public static BrinoRexToolResult FromError(string error) => new(string.Empty, string.Empty, false) { Error = error, ErrorCode = "ExecutionFailed" };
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

    /// <summary>A human's verdict on a pending call: Deny refuses it, the others let it run.</summary>
    public BrinoRexPermissionDecision(BrinoRexPermissionVerdict verdict)
        : this(verdict == BrinoRexPermissionVerdict.Deny ? BrinoRexPermissionDecisionKind.Deny : BrinoRexPermissionDecisionKind.Allow)
    {
        Verdict = verdict;
    }

    public BrinoRexPermissionVerdict Verdict { get; init; } = Kind == BrinoRexPermissionDecisionKind.Deny ? BrinoRexPermissionVerdict.Deny : BrinoRexPermissionVerdict.Allow;

    /// <summary>The pending approval this decision answers.</summary>
    public string? RequestId { get; init; }

    /// <summary>Actions the decision remembers beyond this call (for the session, always).</summary>
    public IReadOnlyList<BrinoRexPermissionAction> PersistedActions { get; init; } = Array.Empty<BrinoRexPermissionAction>();

    /// <summary>The arguments the call runs with instead of its own (ModifiedAllow).</summary>
    public JsonObject? ModifiedArguments { get; init; }
}

/// <summary>Decides whether a tool call may run, needs the user's approval, or is refused.</summary>
public interface IBrinoRexAgentPermissionPolicy
{
    BrinoRexPermissionDecision Evaluate(BrinoRexToolDefinition tool, BrinoRexToolCall call);
}

/// <summary>A call held until the user approves or rejects it.</summary>
public sealed record BrinoRexPendingApproval(string Id, BrinoRexToolCall Call, BrinoRexToolDefinition Tool, string? Reason, DateTimeOffset CreatedAt)
{
    public string ApprovalId => Id;
    public string ToolName => Tool.Name;
    /// <summary>What the reviewer reads: the tool's description, else its name.</summary>
    public string Title => string.IsNullOrWhiteSpace(Tool.Description) ? Tool.Name : Tool.Description;
    public BrinoRexToolRiskLevel RiskLevel => Tool.RiskLevel;
    /// <summary>The run (session) whose turn asked for the call.</summary>
    public string? RunId => Call.Context?.SessionId;
    public DateTimeOffset RequestedAt => CreatedAt;
    public string? ArgumentsJson => Call.Arguments?.ToJsonString();
    /// <summary>What the reviewer may do; empty leaves it to the UI's default (approve or deny).</summary>
    public IReadOnlyList<BrinoRexPermissionAction> AllowedActions { get; init; } = Array.Empty<BrinoRexPermissionAction>();
    /// <summary>Set once the approval is resolved.</summary>
    public BrinoRexPermissionDecision? Decision { get; init; }
}

/// <summary>Calls waiting for the user's approval.</summary>
public interface IBrinoRexPendingApprovalStore
{
    event Action? Changed;

    IReadOnlyList<BrinoRexPendingApproval> Pending { get; }

    BrinoRexPendingApproval Add(BrinoRexToolCall call, BrinoRexToolDefinition tool, string? reason);

    /// <summary>Removes and returns the approval, or null when none has that id.</summary>
    BrinoRexPendingApproval? Take(string approvalId);

    Task<IReadOnlyList<BrinoRexPendingApproval>> ListPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>A pending or resolved approval (with its decision), or null when none has that id.</summary>
    Task<BrinoRexPendingApproval?> GetAsync(string approvalId, CancellationToken cancellationToken = default);

    /// <summary>Records the decision on a pending approval and takes it off the pending list.</summary>
    Task ResolveAsync(string approvalId, BrinoRexPermissionDecision decision, CancellationToken cancellationToken = default);
}
