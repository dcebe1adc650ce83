// Stand-in for Microsoft.R9.Extensions.Enums and the R9 enum source generator: parsing of defined
// enum values and the attributes that mark enums for generated string methods (written beside them).
using System;

namespace Microsoft.R9.Extensions.Enums
{
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class EnumExtensionsAttribute : Attribute
    {
    }

    public static class EnumUtil
    {
        /// <summary>Parses a member name or number; true only for a value the enum defines.</summary>
        public static bool TryParseDefined<T>(string value, bool ignoreCase, out T result)
            where T : struct, Enum
        {
            return Enum.TryParse(value, ignoreCase, out result) && Enum.IsDefined(result);
        }
    }
}

namespace R9.Extensions.EnumSourceGenerator
{
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class GeneratedEnumSourceAttribute : Attribute
    {
        public bool IsFlagsEnum { get; set; }
    }
}
