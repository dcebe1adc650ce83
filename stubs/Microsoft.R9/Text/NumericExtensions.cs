// Stand-in for Microsoft.R9.Extensions.Text (R9): culture-invariant formatting of numbers.
using System.Globalization;

namespace Microsoft.R9.Extensions.Text
{
    public static class NumericExtensions
    {
        /// <summary>The number in invariant culture, e.g. "-12".</summary>
        public static string ToInvariantString(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
