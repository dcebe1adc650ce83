// Stand-in for the OWIN websocket extension of Katana's HttpListener server (websocket.Accept and the websocket.*
// environment) over ASP.NET Core's websockets.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Microsoft.Owin.Hosting
{
    using WebSocketFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>
    /// The websocket of one request. Accept upgrades the connection at once, while the middleware
    /// that called it still runs, and then runs the application's websocket callback; the request
    /// ends when both the middleware and the callback are done (<see cref="Completion"/>). When the
    /// callback returns with the socket still open, or when the server stops, the socket is aborted.
    /// </summary>
    internal sealed class OwinWebSocket
    {
        private readonly HttpContext _http;
        private int _accepted;

        public OwinWebSocket(HttpContext http)
        {
            _http = http;
        }

        /// <summary>Ends when the websocket callback has returned; completed when no websocket was accepted.</summary>
        public Task Completion { get; private set; } = Task.CompletedTask;

        /// <summary>The websocket.Accept of the OWIN environment: (accept options, websocket callback).</summary>
        public void Accept(IDictionary<string, object> options, WebSocketFunc callback)
        {
            if (Interlocked.Exchange(ref _accepted, 1) != 0)
            {
                throw new InvalidOperationException("The websocket of this request was already accepted.");
            }
            Completion = RunAsync(options, callback);
        }

        private async Task RunAsync(IDictionary<string, object> options, WebSocketFunc callback)
        {
            var acceptContext = new WebSocketAcceptContext();
            if (options != null && options.TryGetValue("websocket.KeepAliveInterval", out object keepAlive) && keepAlive is TimeSpan interval)
            {
                acceptContext.KeepAliveInterval = interval;
            }
            if (options != null && options.TryGetValue("websocket.SubProtocol", out object subProtocol))
            {
                acceptContext.SubProtocol = subProtocol as string;
            }

            WebSocket webSocket = await _http.WebSockets.AcceptWebSocketAsync(acceptContext).ConfigureAwait(false);
            var environment = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["websocket.Version"] = "1.0",
                ["websocket.CallCancelled"] = _http.RequestAborted,
                [typeof(WebSocketContext).FullName] = new OwinWebSocketContext(_http, webSocket),
            };
            environment["websocket.SendAsync"] = new Func<ArraySegment<byte>, int, bool, CancellationToken, Task>(
                (data, messageType, endOfMessage, cancel) => webSocket.SendAsync(data, ToMessageType(messageType), endOfMessage, cancel));
            environment["websocket.ReceiveAsync"] = new Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>>(
                (buffer, cancel) => ReceiveAsync(webSocket, environment, buffer, cancel));
            environment["websocket.CloseAsync"] = new Func<int, string, CancellationToken, Task>(
                (status, description, cancel) => webSocket.CloseOutputAsync((WebSocketCloseStatus)status, description, cancel));

            // Stopping the server drops its websockets, as closing Katana's listener does.
            CancellationToken stopping = _http.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            try
            {
                using (stopping.Register(webSocket.Abort))
                {
                    await callback(environment).ConfigureAwait(false);
                }
            }
            finally
            {
                if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived || webSocket.State == WebSocketState.CloseSent)
                {
                    webSocket.Abort();
                }
                webSocket.Dispose();
            }
        }

        /// <summary>
        /// Receives into buffer; gives (message type: 1 text, 2 binary, 8 close; end of message;
        /// bytes received). A close frame also sets websocket.ClientCloseStatus and
        /// websocket.ClientCloseDescription.
        /// </summary>
        private static async Task<Tuple<int, bool, int>> ReceiveAsync(WebSocket webSocket, IDictionary<string, object> environment, ArraySegment<byte> buffer, CancellationToken cancel)
        {
            WebSocketReceiveResult result = await webSocket.ReceiveAsync(buffer, cancel).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                environment["websocket.ClientCloseStatus"] = (int)(result.CloseStatus ?? WebSocketCloseStatus.Empty);
                environment["websocket.ClientCloseDescription"] = result.CloseStatusDescription ?? string.Empty;
                return Tuple.Create(8, true, 0);
            }
            return Tuple.Create(result.MessageType == WebSocketMessageType.Text ? 1 : 2, result.EndOfMessage, result.Count);
        }

        private static WebSocketMessageType ToMessageType(int messageType)
        {
            switch (messageType)
            {
                case 1:
                    return WebSocketMessageType.Text;
                case 2:
                    return WebSocketMessageType.Binary;
                default:
                    throw new ArgumentOutOfRangeException(nameof(messageType), messageType, "OWIN websocket message types are 1 (text) and 2 (binary).");
            }
        }

        /// <summary>The WebSocketContext that Katana puts in the websocket environment, made from the upgraded request.</summary>
        private sealed class OwinWebSocketContext : WebSocketContext
        {
            private readonly HttpRequest _request;
            private readonly NameValueCollection _headers = new NameValueCollection();
            private readonly CookieCollection _cookies = new CookieCollection();

            public OwinWebSocketContext(HttpContext http, WebSocket webSocket)
            {
                _request = http.Request;
                WebSocket = webSocket;
                User = http.User;
                IsLocal = http.Connection.RemoteIpAddress != null && IPAddress.IsLoopback(http.Connection.RemoteIpAddress);
                foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> header in _request.Headers)
                {
                    foreach (string value in header.Value)
                    {
                        _headers.Add(header.Key, value);
                    }
                }
                foreach (KeyValuePair<string, string> cookie in _request.Cookies)
                {
                    _cookies.Add(new Cookie(cookie.Key, cookie.Value));
                }
                RequestUri = new Uri(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(_request));
            }

            public override CookieCollection CookieCollection => _cookies;

            public override NameValueCollection Headers => _headers;

            public override bool IsAuthenticated => User?.Identity?.IsAuthenticated == true;

            public override bool IsLocal { get; }

            public override bool IsSecureConnection => _request.IsHttps;

            public override string Origin => _headers["Origin"];

            public override Uri RequestUri { get; }

            public override string SecWebSocketKey => _headers["Sec-WebSocket-Key"];

            public override IEnumerable<string> SecWebSocketProtocols => _request.HttpContext.WebSockets.WebSocketRequestedProtocols;

            public override string SecWebSocketVersion => _headers["Sec-WebSocket-Version"];

            public override IPrincipal User { get; }

            public override WebSocket WebSocket { get; }
        }
    }
}
