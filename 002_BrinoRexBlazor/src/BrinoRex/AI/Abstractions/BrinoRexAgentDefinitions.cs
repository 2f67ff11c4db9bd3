namespace BrinoRex.AI.Abstractions;

/// <summary>Who owns an agent definition; only personal definitions are edited or deleted by the user.</summary>
public enum BrinoRexAgentDefinitionScope
{
    /// <summary>The user's own agent.</summary>
    Personal,
    /// <summary>Provided by the app or an administrator; read-only.</summary>
    Provisioned,
    /// <summary>Defined for one task only; read-only.</summary>
    Task,
    TaskOverride = Task,
}

/// <summary>Which tools an agent may call: an allow list (null = every registered tool) and a deny list.</summary>
public sealed record BrinoRexAgentToolProfile
{
    public IReadOnlyList<string>? Allow { get; init; }
    public IReadOnlyList<string>? Deny { get; init; }
}

/// <summary>An agent's own permission settings; null values inherit the orchestrator's defaults.</summary>
public sealed record BrinoRexAgentPermissionProfile
{
    /// <summary>From which sensitivity on a tool call asks the user first.</summary>
    public Capabilities.BrinoRexAgentSensitiveConfirmLevel? ConfirmFrom { get; init; }
}

/// <summary>An agent the user can run: who it is, what it is for, which model and tools it uses.</summary>
public sealed record BrinoRexAgentDefinition
{
    public required string AgentId { get; init; }
    public required string Name { get; init; }
    public string? Role { get; init; }
    public string? Goal { get; init; }
    /// <summary>Free-text persona added to the agent's instructions.</summary>
    public string? Persona { get; init; }
    public string? AvatarEmoji { get; init; }
    /// <summary>Provider to run the agent on; null lets the orchestrator choose.</summary>
    public string? PreferredProviderId { get; init; }
    /// <summary>Model under <see cref="PreferredProviderId"/>; null lets the orchestrator choose.</summary>
    public string? PreferredModelId { get; init; }
    public BrinoRexAgentToolProfile? ToolProfile { get; init; }
    public BrinoRexAgentPermissionProfile? PermissionProfile { get; init; }
    public BrinoRexAgentDefinitionScope Scope { get; init; }
    /// <summary>The task or provisioning source that owns a non-personal definition.</summary>
    public string? ScopeId { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>The agents defined for the app.</summary>
public interface IBrinoRexAgentDirectory
{
    /// <summary>Raised after a definition is saved or deleted.</summary>
    event Action? Changed;

    /// <summary>The agent with that id, or null when there is none.</summary>
    ValueTask<BrinoRexAgentDefinition?> GetAsync(string agentId, CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<BrinoRexAgentDefinition>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Adds the definition, or replaces the one with the same id.</summary>
    ValueTask SaveAsync(BrinoRexAgentDefinition definition, CancellationToken cancellationToken = default);

    ValueTask DeleteAsync(string agentId, CancellationToken cancellationToken = default);
}

/// <summary>The provider/model pairs (<see cref="BrinoRexModelCandidate"/>) configured for the app.</summary>
public interface IBrinoRexModelCatalog
{
    event Action? Changed;

    ValueTask<IReadOnlyList<BrinoRexModelCandidate>> ListAsync(CancellationToken cancellationToken = default);
}
