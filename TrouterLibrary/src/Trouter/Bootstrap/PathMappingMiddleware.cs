/*
 * Rewrites quick-connect requests onto the socket.io connect paths before passing them to the next
 * middleware. A WebSocket upgrade to the v2 allocation path is logged and then handled as the v3
 * quick-connect path. That path is mapped to the long-polling or websocket connect path, and v=v3
 * is appended to the query string. Other requests pass through unchanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using Common.Owin;
using TrouterLibrary.Trouter.Core;

namespace TrouterLibrary.Trouter.Bootstrap
{
    public class PathMappingMiddleware : OwinMiddleware
    {
        private const string V2AllocationPath = "/v2/a";
        public const string EventNameLegacyPathHit = "EventLegacyPathHit";
        private const string V3QuickConnectPath = "/v3/c";
        private readonly ILogger _legacyPathHitLogger;

        public PathMappingMiddleware(OwinMiddleware next, ILoggerFactory loggerFactory) : base(next)
        {
            _legacyPathHitLogger = loggerFactory.CreateLogger(EventNameLegacyPathHit);
        }

        public override Task Invoke(IOwinContext context)
        {
            string requestPath = context.Get<string>("owin.RequestPath");
            // Only an exact, case-sensitive match on the v2 path with a Connection header of
            // Upgrade (in any case) is redirected. This changes only the local variable; the
            // context path is set in the block below.
            if (string.Equals(requestPath, V2AllocationPath, StringComparison.Ordinal) &&
                "Upgrade".Equals(context.Request.Headers["Connection"], StringComparison.OrdinalIgnoreCase))
            {
                _legacyPathHitLogger.LegacyPathHit("v2_allocation_path_override", requestPath, context.Request.GetTrouterClientHeader());
                requestPath = V3QuickConnectPath;
            }

            if (requestPath.Equals(V3QuickConnectPath))
            {
                bool longPollingMode = false;
                string queryString = context.Get<string>("owin.RequestQueryString");
                if (string.IsNullOrWhiteSpace(queryString))
                {
                    queryString = "v=v3";
                }
                else
                {
                    // Long polling is chosen only when there is a query string and its lp value is
                    // exactly 1; e.g. lp=1&x=2 becomes the xhr-polling path with query
                    // lp=1&x=2&v=v3.
                    longPollingMode = context.Request.Query["lp"] == "1" ? true : false;
                    queryString += "&v=v3";
                }

                if (longPollingMode)
                {
                    context.Set("owin.RequestPath", "/socket.io/connect/xhr-polling");
                }
                else
                {
                    context.Set("owin.RequestPath", "/socket.io/connect/websocket");
                }
                context.Set("owin.RequestQueryString", queryString);
            }

            return Next.Invoke(context);
        }
    }
}
