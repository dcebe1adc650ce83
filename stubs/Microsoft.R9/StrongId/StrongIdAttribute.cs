// Stand-in for Microsoft.R9.Extensions.StrongId (R9): the attribute that marks a type for the strong-id generator.
using System;

namespace Microsoft.R9.Extensions.StrongId
{
    public enum StrongIdType
    {
        Enum,
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Class)]
    public sealed class StrongIdAttribute : Attribute
    {
        public StrongIdAttribute(StrongIdType type)
        {
            Type = type;
        }

        public StrongIdType Type { get; }
    }
}
