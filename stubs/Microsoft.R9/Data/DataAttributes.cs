// Stand-in for Microsoft.R9.Extensions.Data.Classification and Data.Validation (R9): data classes
// of logged values and the TimeSpan range check of option properties.
using System;
using System.ComponentModel.DataAnnotations;

namespace Microsoft.R9.Extensions.Data.Classification
{
    /// <summary>The data class of a value, as a set of flags (e.g. 3 for end user identifiable information).</summary>
    [Flags]
    public enum DataClass : ulong
    {
        None = 0,
    }

    /// <summary>Marks a parameter or member that holds end user identifiable information.</summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class EUIIAttribute : Attribute
    {
    }
}

namespace Microsoft.R9.Extensions.Data.Validation
{
    /// <summary>A TimeSpan at least (or, when <see cref="Exclusive"/>, more than) the given milliseconds.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class TimeSpanAttribute : ValidationAttribute
    {
        public TimeSpanAttribute(int minMs)
        {
            Minimum = TimeSpan.FromMilliseconds(minMs);
        }

        public TimeSpan Minimum { get; }

        public bool Exclusive { get; set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            if (value is not TimeSpan timeSpan)
            {
                return ValidationResult.Success;
            }
            bool valid = Exclusive ? timeSpan > Minimum : timeSpan >= Minimum;
            return valid
                ? ValidationResult.Success
                : new ValidationResult($"The field {validationContext.MemberName} must be {(Exclusive ? "greater than" : "at least")} {Minimum}.",
                    validationContext.MemberName == null ? null : new[] { validationContext.MemberName });
        }
    }
}
