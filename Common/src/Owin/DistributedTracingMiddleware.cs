/*
 * Wraps each request in a server Activity from a shared ActivitySource, parented on incoming trace
 * context when TracingUtils finds it. When no parent is found and no traceparent header exists,
 * the new activity's Id is written into the request headers so that later middleware sees a trace
 * context. The activity is disposed after the rest of the pipeline finishes, which ends it.
 */
using Common.Util;
using System.Diagnostics;
using TrouterLibrary.Interfaces;

namespace Common.Owin
{
    using System.Threading.Tasks;
    using Microsoft.Owin;

    /// <summary>
    /// Middleware for Distributed Tracing support.
    /// </summary>
    public class DistributedTracingMiddleware : OwinMiddleware
    {
        private const string W3CTracingHeader = "traceparent";

        /// <summary>
        /// Activity source for traces for the Distributed Tracing Middleware
        /// </summary>
        public static readonly ActivitySource DTMiddlewareActivitySource = new ActivitySource(nameof(DTMiddlewareActivitySource));

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="next">next OwinMiddleware to use</param>
        public DistributedTracingMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        /// <summary>
        /// Invokes the middleware
        /// </summary>
        /// <param name="context">the Owin context</param>
        /// <returns></returns>
        public override async Task Invoke(IOwinContext context)
        {
            // StartActivity returns null when nothing listens to this source, so
            // forwardingActivity may be null and is checked before use.
            var forwardingActivity = TracingUtils.TryGetParentActivityContext(context, out var parentContext) ?
                DTMiddlewareActivitySource.StartActivity(nameof(DistributedTracingMiddleware), ActivityKind.Server, parentContext) :
                DTMiddlewareActivitySource.StartActivity(nameof(DistributedTracingMiddleware), ActivityKind.Server);

            try
            {
                // Skipped when a traceparent header is already present, so an incoming header is
                // never overwritten.
                if (parentContext == default && !context.Request.Headers.ContainsKey(W3CTracingHeader) && forwardingActivity != null)
                {
                    context.Request.Headers.Add(W3CTracingHeader, new[] { forwardingActivity.Id });
                }
                await Next.Invoke(context).ConfigureAwait(false);
            }
            finally
            {
                forwardingActivity?.Dispose();
            }
        }
    }
}
