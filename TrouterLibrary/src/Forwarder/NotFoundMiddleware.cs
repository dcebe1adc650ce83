/*
 * Terminal middleware for requests nobody else handled: it records an invalid-request metric
 * tagged "NoMatchingHandler" and answers 404 without calling any next component.
 */
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin;
using Common.Owin;
using Owin;
using TrouterLibrary.Interfaces;


namespace TrouterLibrary.Forwarder
{
    public class NotFoundMiddleware : OwinMiddleware
    {
        private readonly IForwarderMetrics _metrics;
        
        public NotFoundMiddleware(OwinMiddleware next, IForwarderMetrics metrics) : base(next)
        {
            _metrics = metrics;
        }

        public override Task Invoke(IOwinContext context)
        {
            _metrics.SendInvalidRequestMetric("NoMatchingHandler");

            return context.WriteAsyncStatusCode(HttpStatusCode.NotFound);
        }
    }
}
