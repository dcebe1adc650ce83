/*
 * Answers probe and status requests itself, without calling the rest of the pipeline, and forwards
 * every other request. GET /probe returns 200 when IsReadyForSlbProbe is true and 503 otherwise.
 * GET /status always returns 200 with the JSON string "ok" and records the request through the
 * perf counters.
 */
using Microsoft.Owin;
using System.Net;
using System.Threading.Tasks;
using Common.Util;
using TrouterLibrary.Interfaces;

namespace Common.Owin
{
    /// <summary>
    /// Middleware to add support for /probe and /status HTTP calls
    /// </summary>
    public class HealthChecksMiddleware : OwinMiddleware
    {
        private readonly ICommonPerfCounters _perfCounters;
        private readonly IHealthProbe _healthProbe;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="next">next OwinMiddleware to use</param>
        /// <param name="healthProbe">needed for the probe check</param>
        /// <param name="perfCounters">needed to report on status</param>
        public HealthChecksMiddleware(OwinMiddleware next, IHealthProbe healthProbe, ICommonPerfCounters perfCounters)
            : base(next)
        {
            _perfCounters = perfCounters;
            _healthProbe = healthProbe;
        }

        /// <summary>
        /// Invokes the middleware
        /// </summary>
        /// <param name="context">the Owin context</param>
        /// <returns></returns>
        public override Task Invoke(IOwinContext context)
        {
            // Both handled cases return the write task without awaiting it, so this method is not
            // async and the request completes with that write.
            if (IsProbeCheck(context))
            {
                var statusCode = _healthProbe.IsReadyForSlbProbe() ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable;
                context.DoNotCache();
                return context.WriteAsyncStatusCode(statusCode, false);
            }

            if (IsStatusCheck(context))
            {
                _perfCounters.StatusRequest();
                context.Response.ContentType = "application/json";
                context.Response.StatusCode = 200;
                context.DoNotCache();
                // The status reply does not consult the health probe; it only shows that the
                // request reached this middleware.
                return context.WriteAsyncText("\"ok\""); // just respond immediately with a OK
            }

            return Next.Invoke(context);
        }

        /// <summary>
        /// tests if we are executing a probe check
        /// </summary>
        /// <param name="context">Owin context</param>
        /// <returns>true if the check was /probe</returns>
        private static bool IsProbeCheck(IOwinContext context)
        {
            var request = context.Request;

            // Matching requires GET and an exact, case-sensitive path, so HEAD /probe or /probe/
            // continue down the pipeline.
            if (request != null && request.Method == "GET")
            {
                return request.Path.Value == "/probe";
            }

            return false;
        }

        /// <summary>
        /// tests if we are executing a status check
        /// </summary>
        /// <param name="context">Owin context</param>
        /// <returns>true if the check was /status</returns>
        private static bool IsStatusCheck(IOwinContext context)
        {
            var request = context.Request;

            if (request != null && request.Method == "GET")
            {
                // Same rule as the probe check: GET only, and an exact path match.
                return request.Path.Value == "/status";
            }

            return false;
        }
    }
}
