/*
 * Intercepts the tunnel handshake: a GET to the exact handshake path is authorized, given a tunnel
 * id, and handed to a new ServerTunnelConnection. Every other request passes straight to the next
 * middleware. That next middleware is also where the tunnel dispatches its forwarded requests, so
 * those requests never pass through this stage again.
 */
using Common.Owin;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Common.WebSocketTunnel
{
    /// <summary>
    /// A websocket handler which forwards incoming requests to another handler.
    /// </summary>
    public class WebSocketTunnelMiddleware : OwinMiddleware
    {
        public const string HANDSHAKE_PATH_V1 = "/-websocket-tunnel-/v1";
        public const string GUID_HEADER_NAME = "WebSocket-Tunnel-ID";

        private readonly ILoggerFactory _loggerFactory;
        private readonly IWebSocketSweeper _webSocketSweeper;
        private readonly Func<IOwinContext, Task<bool>> _authorizer;
        private readonly TimeSpan _keepAliveInterval;
        private readonly TimeSpan _inactivityTimeout;
        private readonly TimeSpan _timeToLive;

        public WebSocketTunnelMiddleware(OwinMiddleware next,
            ILoggerFactory loggerFactory,
            IWebSocketSweeper webSocketSweeper,
            [CanBeNull] Func<IOwinContext, Task<bool>> authorizer,
            TimeSpan keepAliveInterval,
            TimeSpan inactivityTimeout,
            TimeSpan timeToLive) : base(next)
        {
            _loggerFactory = loggerFactory;
            _webSocketSweeper = webSocketSweeper;
            _authorizer = authorizer;
            _keepAliveInterval = keepAliveInterval;
            _inactivityTimeout = inactivityTimeout;
            _timeToLive = timeToLive;
        }

        public override async Task Invoke(IOwinContext context)
        {
            // Both comparisons are ordinal and case-sensitive, so "/-websocket-tunnel-/v1/" or a
            // POST falls through to Next.
            if (context.Request.Path.Value == HANDSHAKE_PATH_V1 && context.Request.Method == "GET")
            {
                // A null authorizer admits every handshake.
                var authorized = _authorizer == null || await _authorizer(context).ConfigureAwait(false);
                if (authorized)
                {
                    // Together with the remote address, this id forms the key that replies are
                    // routed by. The connection object is not kept here: its constructor opens the
                    // websocket, and its connect callback registers it.
                    var id = context.Request.Headers[GUID_HEADER_NAME];

                    if (string.IsNullOrWhiteSpace(id))
                    {
                        // If for some reason we don't get this header, make one on the spot.
                        id = Guid.NewGuid().ToString();
                    }

                    // Invoke the websocket handler
                    // ReSharper disable once ObjectCreationAsStatement
                    new ServerTunnelConnection(context, Next, _loggerFactory, _webSocketSweeper, id, _keepAliveInterval, _inactivityTimeout, _timeToLive);
                }
                else
                {
                    // A rejected handshake gets 401 and no websocket.
                    await context.WriteAsyncStatusCode(HttpStatusCode.Unauthorized, false).ConfigureAwait(false);
                }
            }
            else
            {
                await Next.Invoke(context).ConfigureAwait(false);
            }
        }
    }
}
