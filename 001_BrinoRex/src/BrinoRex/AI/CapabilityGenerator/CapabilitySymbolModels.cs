using System.Collections.Immutable;

namespace BrinoRex.AI.CapabilityGenerator;

/// <summary>
/// JSON Schema scalar kinds mapped from a CLR parameter type.
/// </summary>
internal enum JsonScalarType
{
    /// <summary>
    /// Enum parameters also map to String, with their member names listed beside this value.
    /// </summary>
    String,
    Boolean,
    Integer,
    Number
}

/// <summary>
/// How an action method returns its payload.
/// </summary>
internal enum ReturnShape
{
    Void,
    SyncValue,
    Task,
    TaskOfT,
    ValueTask,
    ValueTaskOfT
}

/// <summary>One [SxAgentState] property: read-only capability returning the property value.</summary>
internal sealed record StateModel(
    string PropertyName,
    string CapabilityName,
    string Description,
    string Domain);

/// <summary>The [SxAgentInteractive] mark of an owner type.</summary>
internal sealed record InteractiveModel(
    string CapabilityName,
    string Description,
    string Risk);

/// <summary>All capabilities found on one owner type; drives one generated provider class.</summary>
internal sealed record OwnerTypeModel(
    string QualifiedTypeName,
    string SimpleName,
    string Slug,
    ImmutableArray<ActionModel> Actions,
    ImmutableArray<StateModel> States,
    InteractiveModel? Interactive);
