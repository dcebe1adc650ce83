using Microsoft.Owin;
using System;
using System.Net;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using Common.Owin;

namespace TrouterLibrary.Trouter.Bootstrap
{
    /// <summary>
    /// This runs last in the pipeline, similar to a 404, for requests that no handler matched.
    /// </summary>
    public class NotFoundMiddleware : OwinMiddleware
    {
        private readonly ITrouterPerfCounters _perfCounters;
        private readonly ITrouterMetrics _metrics;

        public NotFoundMiddleware(OwinMiddleware next, 
                                  ITrouterPerfCounters perfCounters,
                                  ITrouterMetrics metrics)
            : base(next)
        {
            _perfCounters = perfCounters;
            _metrics = metrics;
        }

        /// <summary>
        /// Every request that reaches here counts as not found and is answered without calling the
        /// next middleware.
        /// </summary>
        public override Task Invoke(IOwinContext context)
        {
            _perfCounters.RequestNotFound();
            _metrics.SendInvalidRequestMetric("NoMatchingHandler");

            if (context.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
                context.Request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // 410 Gone tells clients the endpoint no longer exists rather than that it was
                // never there.
                return context.WriteAsyncStatusCode(HttpStatusCode.Gone);
            }

            if (context.Request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return context.WriteAsyncStatusCode(HttpStatusCode.Gone);
            }

            // Building clients and testers that predominantly use OPTIONS to validate network are mostly looking for 100's and 200's
            // Incoming OPTION methods are incorrectly interpreted as a connect handshake during pipeline trace and are allowed 
            //  through the authentication and circuit breaker middleware only to be leaked here.
            // Even so we want to return a result to any incorrectly handled request on our multi-method request handler.
            if (context.Request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                return context.WriteAsyncStatusCode(HttpStatusCode.BadRequest);
            }

            // Any other method gets 405.
            return context.WriteAsyncStatusCode(HttpStatusCode.MethodNotAllowed);
        }
    }
}
