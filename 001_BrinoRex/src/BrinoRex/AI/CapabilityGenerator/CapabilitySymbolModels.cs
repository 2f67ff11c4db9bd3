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
