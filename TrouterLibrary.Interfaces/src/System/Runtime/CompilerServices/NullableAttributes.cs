/*
 * Nullable-annotation metadata attributes declared locally for the assembly, each marked Embedded.
 */
namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field |
        AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// One flag per type position: 0 oblivious, 1 not annotated, 2 annotated, following the C#
        /// nullable metadata format.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag that applies to the whole type.
        /// </summary>
        public NullableAttribute(byte b)
        {
            this.NullableFlags = new byte[] { b };
        }

        /// <summary>
        /// Keeps the given array itself, without copying it.
        /// </summary>
        public NullableAttribute(byte[] b)
        {
            this.NullableFlags = b;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method |
        AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default flag for members inside the annotated type or method, using the same 0, 1, 2
        /// values.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte b)
        {
            this.Flag = b;
        }
    }
}
