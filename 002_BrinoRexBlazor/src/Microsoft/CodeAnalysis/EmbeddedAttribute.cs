using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// The attribute is used to mark embedded source code into the language features don't support it directly.
    /// The attribute and the types annotated with it are embedded into the consuming assembly by the compiler automatically.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = false)]
    internal sealed partial class EmbeddedAttribute : Attribute
    {
    }
}
