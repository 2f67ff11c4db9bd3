using System.Text.Json.Nodes;

namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>One action or probe a live agent object offers; <see cref="Kind"/> is the lower-case capability kind ("action", "state", "probe" …).</summary>
public sealed record BrinoRexAgentObjectMemberDescriptor(
    string Name,
    string? Description,
    string Kind,
    bool IsReadOnly,
    BrinoRexToolRiskLevel Risk,
    bool RequiresPermission,
    JsonObject? ParametersSchema,
    string? Domain)
{
    public static BrinoRexAgentObjectMemberDescriptor FromCapability(BrinoRexAgentCapabilityDescriptor capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        return new BrinoRexAgentObjectMemberDescriptor(
            capability.Name,
            capability.Description,
            capability.Kind.ToString().ToLowerInvariant(),
            capability.IsReadOnly,
            capability.Risk,
            capability.RequiresPermission,
            capability.ParametersSchema,
            capability.Domain);
    }

    public IReadOnlyList<string>? RequiresCapabilities { get; init; }
    public string? PromptRisk { get; init; }
    public bool AttendedOnly { get; init; }
    public bool FakeAvailable { get; init; }
    public string? ProviderKind { get; init; }
    public object? CapabilityDiagnostics { get; init; }
}

/// <summary>A live object (a mounted page or presentation model) the agent can address by name.</summary>
public sealed record BrinoRexAgentObjectDescriptor(
    string Name,
    string DisplayName,
    string Description,
    string TypeName,
    string ClrType,
    string? Route,
    IReadOnlyList<BrinoRexAgentObjectMemberDescriptor> Members,
    string? AgentContextKey)
{
    /// <summary>The scope the object lives in (its agent context key).</summary>
    public string? ScopeKey => AgentContextKey;
}

/// <summary>The live agent objects of the foreground surface, and calls on their members.</summary>
public interface IBrinoRexAgentObjectRegistry
{
    event Action? Changed;

    IReadOnlyList<BrinoRexAgentObjectDescriptor> ListObjects();

    BrinoRexAgentObjectDescriptor? FindObject(string query);

    ValueTask<BrinoRexToolResult> InvokeAsync(
        string objectQuery,
        string memberName,
        IReadOnlyDictionary<string, object?>? arguments,
        CancellationToken cancellationToken = default);
}
