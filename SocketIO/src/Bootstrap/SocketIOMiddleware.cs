/*
 * Handles every request under /socket.io/ in the OWIN pipeline and passes all other paths to the
 * next middleware. Invoke filters by HTTP method, then SocketIORequest splits the path at its
 * first slashes, and its predicates pick one handler: quick-connect WebSocket or long-poll
 * handshake, the plain handshake that returns a session id, WebSocket open, or long-poll GET or
 * POST. Each handler takes a Socket from the shared SocketManager, either a new one or one found
 * by the secret id in the path. It runs the injected handshaker to authorize it and connects a
 * WebSocketTransport or XhrPollingTransport. Failures end as status-code responses and are counted
 * on the configured perf counters.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Common.Owin;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;

namespace SocketIO.Bootstrap
{
    using Sockets;
    using Transports;
    using TrouterLibrary.Interfaces;
    using Utils;

    public class SocketIOMiddleware : OwinMiddleware
    {
        /// <summary>
        /// Transport list sent as the last field of the plain handshake response body.
        /// </summary>
        private const string Protocols = "websocket,xhr-polling";

        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly Func<ISocketConfig, IHandshakeRequest, IHandshakeResponse, Task> _handshaker;
        private readonly SocketIOConfig _socketIOConfig;
        private readonly SocketManager _socketManager;

        /// <summary>
        /// The handshaker, config and socketManager must be non-null: Throws.IfNull throws on null
        /// and otherwise returns the value, which is stored. Validate then requires the config's
        /// PerfCounters, WebSocketSweeper and SocketIOEvents, which the handlers below use without
        /// null checks.
        /// </summary>
        public SocketIOMiddleware(
            OwinMiddleware next,
            IOptionsMonitor<TrouterLibrary.Interfaces.ITrouterConfiguration> trouterConfiguration,
            ILoggerFactory loggerFactory,
            SocketIOConfig config,
            Func<ISocketConfig, IHandshakeRequest, IHandshakeResponse, Task> handshaker,
            SocketManager socketManager)
            : base(next)
        {
            this._loggerFactory = loggerFactory;
            this._logger = this._loggerFactory.CreateLogger("SocketIOMiddleware");

            this._handshaker = Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(handshaker, nameof(handshaker));
            this._socketIOConfig = Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(config, nameof(config));
            this._socketManager = Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(socketManager, nameof(socketManager));

            config.Validate();

            // Registers a callback for the MaxInactivityTimeoutsPerSecond setting; each int value
            // reported for it is copied onto the shared socket manager's disconnect rate limit.
            trouterConfiguration.CurrentValue.Subscribe<int>(
                "MaxInactivityTimeoutsPerSecond",
                value =>
                {
                    this._socketManager.MaxInactivityTimeoutDisconnectRatePerSecond = value;
                });
        }

        /// <summary>
        /// Method checks run before path parsing: HEAD under /socket.io/ answers 200 with no body,
        /// and any method other than GET or POST gets 405. The predicates are tried in a fixed
        /// order and the first match wins; a path none of them accepts, such as /socket.io/2/, gets
        /// 400.
        /// </summary>
        public override Task Invoke(IOwinContext context)
        {
            IOwinRequest rq = context.Request;

            // Ordinal prefix test, so a path of exactly /socket.io without the trailing slash goes
            // to the next middleware.
            if (!rq.Path.Value.StartsWith("/socket.io/", StringComparison.Ordinal))
            {
                return base.Next.Invoke(context);
            }

            // Set before any branch so that HEAD, 405 and 400 responses also carry the node name
            // in integration environments.
            this.AddDebugHeader(context.Response, "X-Trouter-Node", this._socketIOConfig.TrouterNode);

            if (rq.Method == "HEAD")
            {
                return context.WriteAsyncStatusCode(HttpStatusCode.OK);
            }

            if (rq.Method != "GET" && rq.Method != "POST")
            {
                return context.WriteAsyncStatusCode(HttpStatusCode.MethodNotAllowed);
            }

            SocketIORequest sioReq = new SocketIORequest(context.Request);

            // The two-segment path /socket.io/connect also counts as a quick WebSocket handshake,
            // for GET or POST. A quick long-poll handshake needs GET, so a POST to
            // /socket.io/connect/xhr-polling matches nothing and ends in 400.
            if (sioReq.IsRapidWebSocketHandshake())
            {
                return this.HandleQuickConnectHandshake(context);
            }

            if (sioReq.IsRapidXhrPollingHandshake())
            {
                return this.HandleQuickConnectLongPollHandshake(context);
            }

            // IsHandshake only needs three slashes and a segment 1 of "1", so /socket.io/1/ and
            // even /socket.io/1/websocket without an id land here. WebSocket and long-poll paths
            // need a fourth slash and are tested afterwards.
            if (sioReq.IsHandshake())
            {
                return this.HandleHandshake(context);
            }

            if (sioReq.IsWebSocket())
            {
                return this.HandleWebsocketOpen(context, sioReq);
            }

            if (sioReq.IsLongPollingGet())
            {
                return this.HandleLongPollingGet(context, sioReq);
            }

            if (sioReq.IsLongPollingPost())
            {
                return this.HandleLongPollingPost(context, sioReq);
            }

            this.AddDebugHeader(context.Response, "X-Trouter-Error-Reason", "Unknown path");
            return context.WriteAsyncStatusCode(HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Adds a debug header is this is a test/integration environment.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="header">The header.</param>
        /// <param name="reason">The reason.</param>
        private void AddDebugHeader(IOwinResponse response, string header, string reason)
        {
            if (this._socketIOConfig.IsIntegrationEnv)
            {
                // Outside integration environments this does nothing. Each newline is followed by
                // a space, so a multi-line value, such as the exception text written on long-poll
                // connect failures, continues as folded header lines.
                reason = reason?.Replace("\n", "\n ");
                response.Headers[header] = reason;
            }
        }

        /// <summary>
        /// Authorizes and connects in one request: a fresh socket goes through the handshaker, and
        /// on success this same request is taken over by a WebSocketTransport instead of first
        /// returning a session id.
        /// </summary>
        private async Task HandleQuickConnectHandshake(IOwinContext context)
        {
            Socket socket = this._socketManager.NewInstance();

            HandshakeResponse res = new HandshakeResponse();

            if (this._handshaker != null)
            {
                HandshakeRequest req = new HandshakeRequest(context.Request);
                await this._handshaker(socket, req, res).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (res.IsAuthorized())
            {
                this._socketIOConfig.PerfCounters.AuthorizedHandshake();

                try
                {
                    // Connect can throw; the error becomes a 400 through WriteAsyncStatusCodeSafe,
                    // which also copes with a response that has already been sent.
                    await socket.Connect(
                        new WebSocketTransport(this._loggerFactory, context, this._socketIOConfig.WebSocketSweeper, this._socketIOConfig))
                        .ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    this.WriteAsyncStatusCodeSafe(HttpStatusCode.BadRequest, nameof(this.HandleQuickConnectHandshake), socket, context, ex);
                }
            }
            else
            {
                // A zero ConnectTimeout makes the connect timeout count as already elapsed for
                // this rejected socket, which never gets a transport.
                socket.ConnectTimeout = TimeSpan.Zero;
                this._socketIOConfig.PerfCounters.UnauthorizedHandshake();

                // Unauthorized responses ask the client to close the connection, pass on any
                // non-blank Location the handshaker set, and disable caching before writing the
                // handshaker's status code.
                context.Response.SetConnectionCloseHeader();

                if (!string.IsNullOrWhiteSpace(res.Location))
                {
                    context.Response.Headers["Location"] = res.Location;
                }

                context.DoNotCache();
                await context.WriteAsyncStatusCode(res.StatusCode).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Plain handshake: authorizes a new socket and returns its secret id and timeouts as
        /// colon-separated text. The client then opens a WebSocket or long poll with that id as
        /// segment 3 of the path.
        /// </summary>
        private async Task HandleHandshake(IOwinContext context)
        {
            Socket socket = this._socketManager.NewInstance();

            HandshakeResponse res = new HandshakeResponse();

            if (this._handshaker != null)
            {
                HandshakeRequest req = new HandshakeRequest(context.Request);
                await this._handshaker(socket, req, res).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (res.IsAuthorized())
            {
                this._socketIOConfig.PerfCounters.AuthorizedHandshake();

                context.Response.StatusCode = 200;
                context.DoNotCache();
                context.Response.ContentType = "text/plain; charset=UTF-8";

                // Timeouts are truncated to whole seconds; a socket with SecretId abc,
                // InactivityTimeout 60.9 s and ClientTimeout 25 s yields
                // abc:60:25:websocket,xhr-polling.
                await context.Response.WriteAsync(
                    $"{socket.SecretId}:{(int)socket.InactivityTimeout.TotalSeconds}:{(int)socket.ClientTimeout.TotalSeconds}:{Protocols}")
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                socket.ConnectTimeout = TimeSpan.Zero;
                this._socketIOConfig.PerfCounters.UnauthorizedHandshake();

                context.Response.SetConnectionCloseHeader();

                if (!string.IsNullOrWhiteSpace(res.Location))
                {
                    context.Response.Headers["Location"] = res.Location;
                }

                context.DoNotCache();
                await context.WriteAsyncStatusCode(res.StatusCode).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Called when a WebSocket or long-poll request names a secret id the manager did not know,
        /// so TryGetOrCreate made a new socket for it. The request is re-authorized through the
        /// handshaker against that new socket; true means it may be used. The unknown-id counter is
        /// raised on every call, authorized or not.
        /// </summary>
        private async Task<bool> TryAuthenticateUnknownSocket(IOwinRequest request, Socket socket)
        {
            this._socketIOConfig.PerfCounters.UnknownSocketIoId();

            if (this._handshaker == null)
            {
                return false;
            }

            HandshakeResponse res = new HandshakeResponse();
            HandshakeRequest req = new HandshakeRequest(request);
            await this._handshaker(socket, req, res).ConfigureAwait(continueOnCapturedContext: false);

            if (!res.IsAuthorized())
            {
                socket.ConnectTimeout = TimeSpan.Zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a WebSocket for the secret id in segment 3. Only a socket with no transport yet is
        /// connected. A socket that already has a transport of any type is refused with 400 and a
        /// switch-attempt event, so WebSocket never takes over from an existing transport.
        /// </summary>
        private async Task HandleWebsocketOpen(IOwinContext context, SocketIORequest sioReq)
        {
            string sid = sioReq.GetSecretSocketID();

            Socket socket;
            // CreatedNew means the id was unknown, so the request counts as a failed handshake
            // unless TryAuthenticateUnknownSocket authorizes it.
            bool handshakeFailure
                = this._socketManager.TryGetOrCreate(sid, out socket, this._socketIOConfig.PerfCounters)
                    == SocketManager.LookupResult.CreatedNew;

            if (handshakeFailure)
            {
                handshakeFailure = !await this.TryAuthenticateUnknownSocket(context.Request, socket).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (handshakeFailure)
            {
                this._socketIOConfig.PerfCounters.BadRequestWebSocket();
                this._logger.LogTrace("Unable to open websocket {sid}", TelemetryUtils.ScrubSocketSecretId(sid));
                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
                return;
            }

            ITransport transport = socket.Transport;

            if (transport == null)
            {
                try
                {
                    await socket.Connect(
                        new WebSocketTransport(this._loggerFactory, context, this._socketIOConfig.WebSocketSweeper, this._socketIOConfig))
                        .ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    this.WriteAsyncStatusCodeSafe(HttpStatusCode.BadRequest, nameof(this.HandleWebsocketOpen), socket, context, ex);
                }
            }
            else
            {
                this._socketIOConfig.PerfCounters.BadRequestWebSocket();

                LogContext sioLog = new LogContext(socket);
                this._logger.LogWarning(sioLog.SetEventType("Transport already established for socket."));

                // The event reports the current transport type and WebSocket as the type that
                // tried to take over.
                this._socketIOConfig.SocketIOEvents.SendTransportSwitchAttemptOnSocket(
                    socket,
                    transport.Type,
                    TransportType.WebSocket);

                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
            }

        }

        /// <summary>
        /// Long-poll GET: a null transport means CheckSocketAndGetTransport has already written the
        /// error response; otherwise the transport's Poll answers the request.
        /// </summary>
        private async Task HandleLongPollingGet(IOwinContext context, SocketIORequest sioReq)
        {
            ITransport transport = await this.CheckSocketAndGetTransport("GET", context, sioReq).ConfigureAwait(continueOnCapturedContext: false);

            if (transport == null)
            {
                return;
            }

            await transport.Poll(context).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Long-poll POST: same checks as the GET, then the request is handed to the transport's
        /// Post.
        /// </summary>
        private async Task HandleLongPollingPost(IOwinContext context, SocketIORequest sioReq)
        {
            ITransport transport = await this.CheckSocketAndGetTransport("POST", context, sioReq).ConfigureAwait(continueOnCapturedContext: false);

            if (transport == null)
            {
                return;
            }

            await transport.Post(context).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Shared by long-poll GET and POST; requestType only labels headers and logs. It returns
        /// null only after writing an error response, so callers must not write again. A socket
        /// with no transport or a WebSocket transport gets a new XhrPollingTransport, so long
        /// polling can take over from WebSocket. An existing XhrPolling transport is reused, so
        /// later GETs and POSTs for the id reach the same transport.
        /// </summary>
        private async Task<ITransport> CheckSocketAndGetTransport(string requestType, IOwinContext context, SocketIORequest sioReq)
        {
            string sid = sioReq.GetSecretSocketID();

            Socket socket;
            bool handshakeFailure
                = this._socketManager.TryGetOrCreate(sid, out socket, this._socketIOConfig.PerfCounters)
                    == SocketManager.LookupResult.CreatedNew;

            if (handshakeFailure)
            {
                handshakeFailure = !await this.TryAuthenticateUnknownSocket(context.Request, socket).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (handshakeFailure)
            {
                this.AddDebugHeader(context.Response, "X-Trouter-Error-Reason", "Unable to find or create socket with ID = " + sid);
                this._socketIOConfig.PerfCounters.BadRequestLongPoll();
                this._logger.LogTrace("Unable to {requestType} long poll {sid}", requestType, TelemetryUtils.ScrubSocketSecretId(sid));
                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
                return null;
            }

            LogContext logCtx = new LogContext(socket);
            var connectedTransport = socket.Transport;

            if (connectedTransport == null || connectedTransport.Type == TransportType.WebSocket)
            {
                try
                {
                    if (connectedTransport != null)
                    {
                        // The switch-attempt event is raised only when an existing WebSocket is
                        // being replaced, not when the socket had no transport.
                        this._socketIOConfig.SocketIOEvents.SendTransportSwitchAttemptOnSocket(socket, connectedTransport.Type, TransportType.XhrPolling);
                    }

                    connectedTransport = new XhrPollingTransport(this._loggerFactory, this._socketIOConfig);

                    // This is a plain substring test on the literal "&connected=true", so the flag
                    // is seen only when another parameter comes before it; it is set before
                    // Connect runs.
                    if (context.Request.QueryString.Value.Contains("&connected=true"))
                    {
                        socket.SkipConnectedMessages = true;
                    }

                    await socket.Connect(connectedTransport).ConfigureAwait(continueOnCapturedContext: false);
                }

                catch (Exception ex)
                {
                    this.AddDebugHeader(context.Response, "X-Trouter-Error-Reason", "Failed to connect long poll " + requestType + " - '" + ex.ToString() + "'");

                    HttpStatusCode errorCode;

                    // A ConflictingSocketException from Connect gives 409 and its own counter; any
                    // other exception gives 400.
                    if (ex is Exceptions.ConflictingSocketException)
                    {
                        errorCode = HttpStatusCode.Conflict;
                        this._socketIOConfig.PerfCounters.ConflictingLongPoll();
                    }
                    else
                    {
                        errorCode = HttpStatusCode.BadRequest;
                        this._socketIOConfig.PerfCounters.BadRequestLongPoll();
                    }

                    logCtx.AddInfo("Ex: {0}", ex);
                    this._logger.LogInformation(logCtx.SetEventType("Failed to connect long poll " + requestType));

                    await context.WriteAsyncStatusCode(errorCode).ConfigureAwait(continueOnCapturedContext: false);

                    return null;
                }
            }
            else if (connectedTransport.Type != TransportType.XhrPolling)
            {
                // Reached only for a transport type that is neither WebSocket nor XhrPolling; the
                // debug header names that type.
                this.AddDebugHeader(context.Response, "X-Trouter-Error-Reason", $"Unexpected requested transport type in {requestType} long poll - '{connectedTransport.Type}'");
                this._socketIOConfig.PerfCounters.BadRequestLongPoll();

                logCtx.AddInfo("Requested transport type: {0}", TransportType.XhrPolling);
                this._logger.LogWarning(logCtx.SetEventType("Unexpected requested transport type in " + requestType + " long poll."));

                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
                return null;
            }

            // Checked both after a new connect and for a reused transport: a socket in any state
            // other than Connected, such as Disconnecting, gets 400.
            if (socket.State != SocketState.Connected)
            {
                this.AddDebugHeader(context.Response, "X-Trouter-Error-Reason", $"Unexpected socket state in {requestType} long poll - '{socket.State}'");
                this._socketIOConfig.PerfCounters.BadRequestLongPoll();

                this._logger.LogInformation(logCtx.SetEventType("Unexpected socket state in " + requestType + " long poll"));
                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
                return null;
            }

            return connectedTransport;
        }

        /// <summary>
        /// Quick-connect long poll: authorizes a new socket, connects an XhrPollingTransport and
        /// answers this same GET as its first poll.
        /// </summary>
        private async Task HandleQuickConnectLongPollHandshake(IOwinContext context)
        {
            Socket socket = this._socketManager.NewInstance();

            HandshakeResponse longPollHandshake = new HandshakeResponse();
            // The response starts unauthorized, so the socket is refused unless the handshaker
            // marks it authorized; the other handshake paths begin from a new HandshakeResponse
            // without this call.
            longPollHandshake.Unauthorized();

            if (this._handshaker != null)
            {
                HandshakeRequest req = new HandshakeRequest(context.Request);
                await this._handshaker(socket, req, longPollHandshake).ConfigureAwait(continueOnCapturedContext: false);
            }

            LogContext logCtx = new LogContext(socket);

            ITransport transport;

            if (longPollHandshake.IsAuthorized())
            {
                this._socketIOConfig.PerfCounters.AuthorizedHandshake();

                try
                {
                    transport = new XhrPollingTransport(this._loggerFactory, this._socketIOConfig);
                    await socket.Connect(transport).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    this._socketIOConfig.PerfCounters.BadRequestLongPoll();

                    logCtx.AddInfo("Ex: {0}", ex);
                    this._logger.LogInformation(logCtx.SetEventType("Failed to connect long poll"));

                    await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
                    return;
                }
            }
            else
            {
                socket.ConnectTimeout = TimeSpan.Zero;
                this._socketIOConfig.PerfCounters.UnauthorizedHandshake();

                context.Response.SetConnectionCloseHeader();

                if (!string.IsNullOrWhiteSpace(longPollHandshake.Location))
                {
                    context.Response.Headers["Location"] = longPollHandshake.Location;
                }

                context.DoNotCache();
                await context.WriteAsyncStatusCode(longPollHandshake.StatusCode)
                    .ConfigureAwait(continueOnCapturedContext: false);
                return;
            }

            // State is checked after a successful Connect, before the request is handed to the
            // transport as a poll.
            if (socket.State != SocketState.Connected)
            {
                this._socketIOConfig.PerfCounters.BadRequestLongPoll();

                this._logger.LogInformation(logCtx.SetEventType("Unexpected socket state in QuickConnect Handshake"));
                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(continueOnCapturedContext: false);
                return;
            }

            await transport.Poll(context).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Used by the WebSocket connect paths after Connect throws; a null exception writes
        /// nothing. Writing the status fails when the response has already been sent, so that
        /// failure is caught and logged rather than thrown.
        /// </summary>
        private async Task WriteAsyncStatusCodeSafe(HttpStatusCode status, string method, Socket socket, IOwinContext context, Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            LogContext logCtx = new LogContext(socket);

            try
            {
                this._socketIOConfig.PerfCounters.BadRequestWebSocket();

                // The current status code is logged to show what the response held before the
                // failure.
                logCtx.AddInfo("Method: {0}; current response status {1}; Ex: {2}", method, context.Response.StatusCode, ex);
                this._logger.LogInformation(logCtx.SetEventType("Failed to upgrade websocket"));
                await context.WriteAsyncStatusCode(status).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex1)
            {
                logCtx.AddInfo("Status: {0}; Ex: {1}", status, ex1);
                this._logger.LogInformation(logCtx.SetEventType("Response was likely submitted thus writing to it caused exception"));
            }
        }
    }
    /// <summary>
    /// Parses the path once: _slashes holds the positions of up to the first five slashes, and
    /// after the last slash found the path length is stored as an end marker; _numSlashes counts
    /// the slashes found. Segment n is the text between _slashes[n] and _slashes[n + 1], so segment
    /// 0 is socket.io, 1 the version or connect, 2 the transport and 3 the secret id.
    /// </summary>
    public class SocketIORequest
    {
        private readonly string _path;
        private readonly string _method;
        private readonly short[] _slashes = new short[5];
        private readonly short _numSlashes;

        public SocketIORequest(IOwinRequest request)
        {
            _path = request.Path.Value;
            _method = request.Method;

            // For /socket.io/1/websocket/abc the slashes are at 0, 10, 12 and 22, then none
            // remains, so _slashes is {0, 10, 12, 22, 26} and _numSlashes is 4. Slashes after the
            // fifth are not recorded.
            int index = 0;
            for (int i = 0, count = this._slashes.Length; i < count; ++i)
            {
                index = this._path.IndexOf('/', index);

                if (index >= 0)
                {
                    this._slashes[i] = (short)index;
                    this._numSlashes++;
                    ++index;
                }
                else
                {
                    this._slashes[i] = (short)this._path.Length;
                    break;
                }
            }
        }

        public bool IsRapidWebSocketHandshake()
        {
            // Either /socket.io/connect/websocket with three slashes or /socket.io/connect with
            // two; each && pair binds before the ||.
            return this._numSlashes == 3 && this.IsSegmentMatch(1, "connect") && this.IsSegmentMatch(2, "websocket") ||
                this._numSlashes == 2 && this.IsSegmentMatch(1, "connect");
        }

        public bool IsRapidXhrPollingHandshake()
        {
            return this._method == "GET" && this._numSlashes == 3 && this.IsSegmentMatch(1, "connect") && this.IsSegmentMatch(2, "xhr-polling");
        }

        public bool IsHandshake()
        {
            return this._numSlashes == 3 && this.IsSegmentMatch(1, "1");
        }

        public bool IsWebSocket()
        {
            // Needs at least four slashes, so a secret id segment exists, though it may be empty,
            // as in /socket.io/1/websocket/.
            return this._numSlashes >= 4 && this.IsSegmentMatch(1, "1") && this.IsSegmentMatch(2, "websocket");
        }

        public bool IsXhrPolling()
        {
            return this._numSlashes >= 4 && this.IsSegmentMatch(1, "1") && this.IsSegmentMatch(2, "xhr-polling");
        }

        public bool IsLongPollingGet()
        {
            return this._method == "GET" && this.IsXhrPolling();
        }

        public bool IsLongPollingPost()
        {
            return this._method == "POST" && this.IsXhrPolling();
        }

        /// <summary>
        /// Returns segment 3, or null when fewer than four slashes were found.
        /// </summary>
        public string GetSecretSocketID()
        {
            return this.GetSegment(3);
        }

        /// <summary>
        /// A segment matches when its length equals val.Length and an ordinal search finds val
        /// exactly at the segment start. index + 1 must not exceed _numSlashes, so the closing
        /// slash or end marker exists. Example: for /socket.io/1/, segment 1 spans 11 to 12, length
        /// 1, and "1" is found at 11.
        /// </summary>
        private bool IsSegmentMatch(int index, string val)
        {
            if (index + 1 > this._numSlashes)
            {
                return false;
            }

            return val.Length == _slashes[index + 1] - this._slashes[index] - 1 &&
                this._path.IndexOf(val, this._slashes[index] + 1, StringComparison.Ordinal) == this._slashes[index] + 1;
        }

        private string GetSegment(int index)
        {
            if (index + 1 > this._numSlashes)
            {
                return null;
            }

            return this._path.Substring(this._slashes[index] + 1, this._slashes[index + 1] - this._slashes[index] - 1);
        }
    }
}
