/*
 * Empty marker attribute placed on the nullable metadata attribute types.
 */
namespace Microsoft.CodeAnalysis
{
    using System;

    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
