// Stand-in for the HttpStatusCode formatting of Microsoft.R9.Extensions.Diagnostics (R9): the member name of a status code.
using System.Globalization;
using System.Net;

namespace Microsoft.R9.Extensions.Diagnostics
{
    public static class HttpStatusCodeExtensions
    {
        /// <summary>The name of the status code (e.g. "ServiceUnavailable"), or its number when it has none.</summary>
        public static string ToInvariantString(this HttpStatusCode value)
        {
            return System.Enum.IsDefined(value) ? value.ToString() : ((int)value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
