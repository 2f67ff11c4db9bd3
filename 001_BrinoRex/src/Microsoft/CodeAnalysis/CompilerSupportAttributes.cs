/*
 * Declares, as internal types, the attribute and marker classes that the C# compiler looks up by
 * name in these namespaces. This lets nullable annotations, readonly references, ref safety rules,
 * records and init-only setters compile when the target framework lacks the types.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }

    [System.AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface |
        AttributeTargets.Method | AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : System.Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// Flag gives the nullable state that applies by default to type references inside the
        /// annotated member.
        /// </summary>
        public NullableContextAttribute(byte b) => Flag = b;
    }

    [System.AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field |
        AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.ReturnValue,
        AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : System.Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// The single-byte form applies one state to every type position; the array form gives one
        /// byte per position.
        /// </summary>
        public NullableAttribute(byte b) => NullableFlags = new[] { b };
        public NullableAttribute(byte[] b) => NullableFlags = b;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Needed on .NET Standard 2.0 for records and init-only setters.</summary>
    internal static class IsExternalInit
    {
    }
}
