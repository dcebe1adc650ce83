/*
 * Adds the tunnel middleware to an OWIN pipeline with fixed timings and an authorizer. The
 * authorizer accepts a handshake only when the caller's client certificate passes
 * IsClientCertTrusted, which caches its result per connection id.
 */
using Common.Owin;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Common.WebSocketTunnel
{
    /// <summary>
    /// The three TimeSpans follow the middleware constructor's order: a 20-second keep-alive
    /// interval, a one-hour inactivity timeout and an infinite time to live. Age alone therefore
    /// never ends a tunnel; only idleness does.
    /// </summary>
    [PublicAPI]
    public static class AppBuilderExtensions
    {
        /// <param name="loggerFactory">Logger factory for creating loggers.</param>
        /// <param name="backendCertValidator">Backend ("smartnode") certificate validator to check for revocation (may be null).</param>
        /// <param name="webSocketSweeper">Sweeper for generating stack traces of websocket issues.</param>
        [NotNull]
        public static global::Owin.IAppBuilder UseWebSocketTunnels(
            [NotNull] this global::Owin.IAppBuilder app,
            [NotNull] ILoggerFactory loggerFactory,
            [CanBeNull] Func<X509Certificate2, Task> backendCertValidator,
            [CanBeNull] IWebSocketSweeper webSocketSweeper) =>
            app.UseMiddleware<WebSocketTunnelMiddleware>(
                loggerFactory,
                webSocketSweeper,
                new Func<IOwinContext, Task<bool>>(async context =>
                    (await context.IsClientCertTrusted(backendCertValidator, ClientCertCacheMethod.ConnectionId).ConfigureAwait(false)).IsValid),
                TimeSpan.FromSeconds(20),
                TimeSpan.FromHours(1),
                Timeout.InfiniteTimeSpan);
    }
}
