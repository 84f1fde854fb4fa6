/*
 * Declares internal attribute types in the namespaces where the C# compiler looks them up by full
 * name, so nullable and ref safety metadata can be attached without a framework copy of these
 * types. Each type only stores its constructor arguments in public readonly fields.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marker attribute with no members; because it is internal and sealed, it stays inside this
    /// assembly and cannot be subclassed.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute { }
}

namespace System.Runtime.CompilerServices
{
    // These attributes mirror the ones the C# compiler expects when targeting .NET Framework
    
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field |
        AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// The single-byte constructor wraps its value in a one-element array, while the array
        /// constructor keeps the caller's array as given, so readers get an array in both cases
        /// unless null was passed.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag) => NullableFlags = new[] { flag };
        public NullableAttribute(byte[] flags) => NullableFlags = flags;
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
        AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) => Flag = flag;
    }

    [AttributeUsage(
        AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Stored exactly as passed; the constructor does no range check.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}
