namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>
/// Marks a class whose members are agent capabilities declared with
/// <see cref="BrinoRexAgentCapabilityAttribute"/>; writes among them fall under
/// <see cref="PermissionWriteName"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class BrinoRexAgentCapabilityProviderAttribute : Attribute
{
    /// <summary>The permission a capability that is not read-only needs.</summary>
    public string? PermissionWriteName { get; set; }
}

/// <summary>Declares a member as an agent capability: its name, kind, group and whether it only reads.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false)]
public sealed class BrinoRexAgentCapabilityAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public BrinoRexAgentCapabilityKind Kind { get; set; }
    public string? Group { get; set; }
    public bool IsReadOnly { get; set; }
}
