namespace Common.Util
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using Microsoft.Owin;

    /// <summary>
    /// Utility methods for W3C tracing.
    /// </summary>
    public static class TracingUtils
    {
        /// <summary>
        /// Tries to get parent activity context from request headers.
        /// </summary>
        /// <param name="context">The owin context.</param>
        /// <param name="parentContext">The context output.</param>
        /// <returns>True if traceparent header is present, false otherwise.</returns>
        public static bool TryGetParentActivityContext(IOwinContext context, out ActivityContext parentContext)
        {
            // A missing header is null, and TryParse returns false for it, so false also covers a
            // present but malformed traceparent.
            var traceParent = context.Request.Headers["traceparent"];
            var traceState = context.Request.Headers["tracestate"];
            return ActivityContext.TryParse(traceParent, traceState, out parentContext);
        }

        /// <summary>
        /// Tries to get parent activity context from request headers.
        /// </summary>
        /// <param name="headers">The headers.</param>
        /// <param name="parentContext">The context output.</param>
        /// <returns>True if traceparent header is present, false otherwise.</returns>
        public static bool TryGetParentActivityContext(Dictionary<string, string> headers, out ActivityContext parentContext)
        {
            // TryGetValue leaves the value null when the key is missing. Lookups use the
            // dictionary's own comparer, so header name casing matters unless the caller built it
            // case-insensitive.
            headers.TryGetValue("traceparent", out string? traceParent);
            headers.TryGetValue("tracestate", out string? traceState);
            return ActivityContext.TryParse(traceParent, traceState, out parentContext);
        }
    }
}
