namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>Marks a method as an agent action; the capability generator emits it as a capability.</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class SxAgentActionAttribute : Attribute
{
    public SxAgentActionAttribute(string description) => Description = description;

    public string Description { get; }
    public string? Name { get; set; }
    public string? Domain { get; set; }
    public BrinoRexToolRiskLevel Risk { get; set; }
    public bool ReadOnly { get; set; }
    public BrinoRexAgentSideEffect SideEffect { get; set; }
}

/// <summary>Marks a property as agent-readable state.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = false)]
public sealed class SxAgentStateAttribute : Attribute
{
    public SxAgentStateAttribute(string description) => Description = description;

    public string Description { get; }
    public string? Name { get; set; }
    public string? Domain { get; set; }
}

/// <summary>Marks a component type as an interactive surface an agent may operate.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SxAgentInteractiveAttribute : Attribute
{
    public SxAgentInteractiveAttribute(string description) => Description = description;

    public string Description { get; }
    public string? Name { get; set; }
    public BrinoRexToolRiskLevel Risk { get; set; }
}

/// <summary>Names a presentation model as an agent object.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SxAgentObjectAttribute : Attribute
{
    public SxAgentObjectAttribute(string displayName) => DisplayName = displayName;

    public string DisplayName { get; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/// <summary>Keeps a member or type out of the agent's view, with the reason.</summary>
[AttributeUsage(AttributeTargets.All, Inherited = true)]
public sealed class SxAgentIgnoreAttribute : Attribute
{
    public SxAgentIgnoreAttribute(string reason) => Reason = reason;

    public string Reason { get; }

    /// <summary>Whether the type (or a base type) is kept out of the agent's view.</summary>
    public static bool IsClassIgnored(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return type.IsDefined(typeof(SxAgentIgnoreAttribute), inherit: true);
    }
}

/// <summary>The page route (and display name) of a presentation model.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class SxAgentRouteAttribute : Attribute
{
    public SxAgentRouteAttribute(string route, string? displayName = null)
    {
        Route = route;
        DisplayName = displayName;
    }

    public string Route { get; }
    public string? DisplayName { get; }
}

/// <summary>Names the page model whose route owns the capabilities of the marked type.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SxAgentOwnerAttribute : Attribute
{
    public SxAgentOwnerAttribute(Type ownerPageModel) => OwnerPageModel = ownerPageModel;

    public Type OwnerPageModel { get; }
}

/// <summary>What running a capability changes.</summary>
public enum BrinoRexAgentSideEffect
{
    Unknown = 0,
    None,
    Read,
    ReadOnly,
    ReadsData,
    Inspect,
    Navigation,
    UiState,
    LocalStateWrite,
    LocalMutation,
    ModifiesState,
    MutateState,
    WorkspaceMutation,
    Write,
    ReadWrite,
    AppOwnedAutomation,
    External,
    /// <summary>Changes only what the UI shows (an interactive surface's controls).</summary>
    LocalUiState,
}

/// <summary>Where a capability may be exported.</summary>
[Flags]
public enum BrinoRexPlatformExportTargets
{
    None = 0,
    Internal = 1 << 0,
    Mcp = 1 << 1,
    Local = 1 << 2,
    Windows = 1 << 3,
    Android = 1 << 4,
    AndroidAppFunctions = 1 << 5,
    Apple = 1 << 6,
    AppleAppIntents = 1 << 7,
    SystemAssistant = 1 << 8,
    AppCleanTools = 1 << 9,
    EmbeddedSandbox = 1 << 10,
    Json = 1 << 11,
    Csv = 1 << 12,
    All = Internal | Mcp | Local | Windows | Android | AndroidAppFunctions | Apple | AppleAppIntents | SystemAssistant | AppCleanTools | EmbeddedSandbox,
}
