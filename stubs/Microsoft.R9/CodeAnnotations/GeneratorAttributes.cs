// Stand-in for Microsoft.R9.Extensions.CodeAnnotations (R9): the attributes that mark classes for R9 source generators (the generated members are written beside them).
using System;

namespace Microsoft.R9.Extensions.CodeAnnotations
{
    /// <summary>Marks a static partial class that carries ToInvariantString for the given enum.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class InvariantToStringExtensionsAttribute : Attribute
    {
        public InvariantToStringExtensionsAttribute(Type enumType)
        {
            EnumType = enumType;
        }

        public Type EnumType { get; }
    }

    /// <summary>Marks a class whose constants name log enrichment properties.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EnrichmentPropertyNamesAttribute : Attribute
    {
    }
}
