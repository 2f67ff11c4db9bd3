using System.Text.Json.Nodes;

namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>What a capability is: an action the agent runs, state it reads, a query, or an interactive surface.</summary>
public enum BrinoRexAgentCapabilityKind
{
    Action,
    State,
    Query,
    Interactive,
    VirtualInputAction,
    Probe,
    /// <summary>An agent object (a model exposed as a whole).</summary>
    Object,
    /// <summary>One of several alternative shapes of a capability.</summary>
    Union,
    /// <summary>An action of the app itself (navigation, shell commands) rather than of a page or model.</summary>
    AppAction,
}

/// <summary>
/// When a capability's owner is reachable: always (a service), or only after the agent opens
/// <see cref="RequiresRoute"/>, where an instance of <see cref="OwnerType"/> lives.
/// </summary>
public sealed record BrinoRexAgentCapabilityActivation(bool AlwaysAvailable, string? RequiresRoute, Type OwnerType);

/// <summary>Risk scale of surface entries; the same values as <see cref="BrinoRexToolRiskLevel"/>.</summary>
public enum BrinoRexAgentRiskLevel
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3,
}

/// <summary>What running a capability does to the app, and what the user is told.</summary>
public sealed record BrinoRexAgentCapabilitySemantics
{
    public BrinoRexAgentSideEffect SideEffect { get; init; }
    public bool IsIdempotent { get; init; }
    public bool IsDestructive { get; init; }
    public bool RequiresUserVisibleConfirmation { get; init; }
    public string? ConfirmationTitle { get; init; }
    public string? ConfirmationMessage { get; init; }
    public string? SuccessMessage { get; init; }
}

/// <summary>Where outside the app a capability may be offered (MCP, OS assistants …).</summary>
public sealed record BrinoRexAgentPlatformExportMetadata
{
    public BrinoRexPlatformExportTargets Targets { get; init; } = BrinoRexPlatformExportTargets.Internal | BrinoRexPlatformExportTargets.Mcp;
    public string? AppleSchemaDomain { get; init; }
    public string? AndroidCategory { get; init; }
    public string? WindowsVerb { get; init; }
    public bool AllowExternalAssistants { get; init; }
    public bool AllowWhenAppNotRunning { get; init; }
}

/// <summary>Ties a capability to an entity kind whose id it takes.</summary>
public sealed record BrinoRexAgentEntityBinding
{
    public string EntityKind { get; init; } = string.Empty;
    public string? EntityIdParameter { get; init; }
    public string? EntityQueryCapabilityName { get; init; }
    public bool CanIndex { get; init; }
}

/// <summary>
/// One capability an owner type offers the agent. <see cref="Invoke"/> runs it on an owner
/// instance with the call's arguments.
/// </summary>
public sealed record BrinoRexAgentCapabilityDescriptor(
    string Name,
    string? Description,
    BrinoRexAgentCapabilityKind Kind,
    JsonObject? ParametersSchema,
    string? Domain,
    BrinoRexToolRiskLevel Risk,
    bool RequiresPermission,
    BrinoRexAgentCapabilityActivation Activation)
{
    /// <summary>Form used by surface adapters that describe input and output schemas.</summary>
    public BrinoRexAgentCapabilityDescriptor(
        string Name,
        string? Description,
        BrinoRexAgentCapabilityKind Kind,
        JsonObject? InputSchema,
        JsonObject? OutputSchema,
        BrinoRexToolRiskLevel Risk,
        bool RequiresConfirmation,
        BrinoRexAgentCapabilityActivation Activation)
        : this(Name, Description, Kind, InputSchema, (string?)null, Risk, RequiresConfirmation, Activation)
    {
        this.OutputSchema = OutputSchema;
    }

    /// <summary>Short form: name, description, kind and activation, with optional schema and risk.</summary>
    public BrinoRexAgentCapabilityDescriptor(
        string name,
        string? description,
        BrinoRexAgentCapabilityKind kind,
        BrinoRexAgentCapabilityActivation activation,
        JsonObject? inputSchema = null,
        BrinoRexToolRiskLevel riskLevel = BrinoRexToolRiskLevel.Low,
        bool requiresConfirmation = false)
        : this(name, description, kind, inputSchema, (string?)null, riskLevel, requiresConfirmation, activation)
    {
    }

    public JsonObject? OutputSchema { get; init; }
    public bool IsReadOnly { get; init; }
    public BrinoRexAgentCapabilitySemantics Semantics { get; init; } = new();
    public BrinoRexAgentEntityBinding? EntityBinding { get; init; }
    public BrinoRexAgentPlatformExportMetadata? PlatformExport { get; init; }
    public BrinoRexToolPlanningRole PlanningRole { get; init; }
    public IReadOnlyList<string> PlanningKeywords { get; init; } = Array.Empty<string>();

    /// <summary>The owner instance this descriptor is bound to; null for a type-level template.</summary>
    public object? BoundOwner { get; init; }

    /// <summary>Runs the capability: (owner, arguments, cancellation) → result.</summary>
    public Func<object?, IReadOnlyDictionary<string, object?>, CancellationToken, ValueTask<BrinoRexToolResult>>? Invoke { get; init; }
}
