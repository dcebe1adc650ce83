/*
 * Serves the accepting end of a websocket tunnel: each received binary frame carries an HTTP
 * request, which is rebuilt into a fresh OWIN context, run through the next middleware, and
 * answered over the tunnel. The constructor snapshots the handshake's connection-level environment
 * and host before opening the websocket. The connect and disconnect callbacks maintain a static
 * registry keyed by remote IP and tunnel id. Replies go through whichever connection the registry
 * holds for that key at send time, so a tunnel that reconnected under the same IP and id still
 * receives answers to requests begun on the old socket.
 */
using Common.DataStructures;
using Common.Owin;
using Common.Pooling;
using Common.Tasks;
using Common.Tracking;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Common.WebSocketTunnel
{
    /// <summary>
    /// A websocket handler which forwards incoming requests to another handler.
    /// </summary>
    internal sealed class ServerTunnelConnection
    {
        /// <summary>
        /// All incoming requests pairs are stored here through the websocket connect/disconnect lifecycle events.
        /// This can then be used to send requests to any connected client.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Need the static constructor initialized for logging.")]
        [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Reviewed")]
        private static readonly ConcurrentDictionary<string, ServerTunnelConnection> Registry = new ConcurrentDictionary<string, ServerTunnelConnection>();
        private readonly ILogger _logger;
        /// <summary>
        /// Connection-level OWIN keys from the handshake request (everything except owin.Request*
        /// and owin.Response*), copied into every tunneled request's environment.
        /// </summary>
        private readonly IDictionary<string, object> _environment;
        /// <summary>
        /// Tunneled requests are dispatched to this middleware, so it and the stages after it
        /// handle them.
        /// </summary>
        private readonly OwinMiddleware _nextMiddleware;
        /// <summary>
        /// The handshake's Host header, reapplied to every tunneled request.
        /// </summary>
        private readonly HostString _host;

        private DateTime _connectedDate;
        private DateTime _lastRequestDate;
        private long _totalBytesReceived;
        private long _totalBytesSent;
        private long _countRequests;
        private readonly WebSocketConnection _ws;

        public ServerTunnelConnection(
            IOwinContext context,
            OwinMiddleware nextMiddleware,
            ILoggerFactory loggerFactory,
            IWebSocketSweeper webSocketSweeper,
            string id,
            TimeSpan keepAliveInterval,
            TimeSpan inactivityTimeout,
            TimeSpan timeToLive)
        {
            _logger = loggerFactory.CreateLogger("WebSocketTunnel");
            _nextMiddleware = nextMiddleware;
            Id = id;
            // The remote address forms the first half of the registry key, so tunnels with the
            // same id from different addresses never share an entry.
            IPAddress = (string)context.Environment["server.RemoteIpAddress"];
            _environment = new Dictionary<string, object>();
            foreach (var kvp in context.Environment)
            {
                if (IsEnvironmentKeyForSaving(kvp.Key))
                {
                    _environment.Add(kvp);
                }
            }
            _host = context.Request.Host;
            _ws = new WebSocketConnection(loggerFactory, context, webSocketSweeper)
                  {
                      KeepAliveInterval = keepAliveInterval,
                      InactivityTimeout = inactivityTimeout,
                      TimeToLive = timeToLive,
                      OnConnected = OnConnected,
                      OnDisconnected = OnDisconnected,
                      OnDataReceived = OnDataReceived,
                      OnDataSent = OnDataSent
                  };
            // Connect comes last, after every field and callback is assigned, because the
            // callbacks read them.
            _ws.Connect();
        }

        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; }
        private string RegistryKey => $"{IPAddress}_{Id}";

        /// <summary>
        /// Ordinal prefix test: "owin.RequestPath" and "owin.ResponseBody" are dropped while
        /// "server.RemoteIpAddress" is kept, since ApplyPayloadToOwinEnvironment rebuilds the
        /// per-request keys.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Reviewed.")]
        internal static bool IsEnvironmentKeyForSaving([NotNull] string key) => !key.StartsWith("owin.Request", StringComparison.Ordinal) && !key.StartsWith("owin.Response", StringComparison.Ordinal);

        #region Diagnostics

        private void OnConnected()
        {
            _logger.LogInformation("Established tunnel {Id} to {IPAddress}", Id, IPAddress);
            _connectedDate = DateTime.UtcNow;
            // Until this entry exists, replies looked up under the key log the "No tunnel" warning
            // and retry.
            Registry.AddOrReplace(RegistryKey, this);
        }

        private void OnDisconnected()
        {
            _logger.LogInformation("Tore down tunnel {Id} to {IPAddress} with reason {CloseReason}", Id, IPAddress, _ws.CloseReason);
            // Replies still in flight find no entry once it is removed, and they retry until a
            // connection with the same key registers or the attempts run out.
            Registry.TryRemove(RegistryKey, this);
        }

        public DateTime LastRequestDate => _lastRequestDate;
        public DateTime ConnectedDate => _connectedDate;
        public long TotalBytesReceived => _totalBytesReceived;
        public long TotalBytesSent => _totalBytesSent;
        public long CountRequests => _countRequests;
        public string IPAddress { get; }

        #endregion Diagnostics

        #region Event handlers

        private void OnDataSent(ArraySegment<byte> data, [CanBeNull] WebsocketDataType dataType)
        {
            Interlocked.Add(ref _totalBytesSent, data.Count);
        }

        private void OnDataReceived(ArraySegment<byte> data, [CanBeNull] WebsocketDataType dataType,
            [CanBeNull] TimingDetails timing)
        {
            // Every received frame counts as one request, even one that fails to deserialize
            // below.
            _lastRequestDate = DateTime.UtcNow;
            Interlocked.Increment(ref _countRequests);
            Interlocked.Add(ref _totalBytesReceived, data.Count);

            // Read the request bytes into a TrouterRequest object
            long tunnelRequestId = -1;
            int forwarderRequestId;
            TrouterRequest request;
            try
            {
                using (var ms = new MemoryStream(data.Array, data.Offset, data.Count))
                {
                    // Frame layout is an 8-byte tunnel request id in host byte order, followed by
                    // the serialized request. The same id leads the reply frame built in
                    // OnDataReceivedAsync.
                    tunnelRequestId = ms.ReadLong();
                    (forwarderRequestId, request) = TrouterRequest.Deserialize(ms);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error deserializing incoming request from tunnel {Id} ({IPAddress}), TunnelRequestId={TunnelRequestId}, Size={Size})",
                    Id, IPAddress, tunnelRequestId, data.Count);
                // A frame that cannot be parsed gets no reply at all. The log shows
                // TunnelRequestId -1 when even the first 8 bytes could not be read.
                return;
            }
            OnDataReceivedAsync(tunnelRequestId, forwarderRequestId, request).ContinueAsynchronously(_logger, nameof(OnDataReceived));
        }

        private async Task OnDataReceivedAsync(long tunnelRequestId, int forwarderRequestId, TrouterRequest request)
        {
            // Each request gets a new dictionary, so its header, body and status writes never
            // touch the shared snapshot or another request.
            var environment = new Dictionary<string, object>(_environment);
            ApplyPayloadToOwinEnvironment(request, environment);
            var context = new OwinContext(environment);

            // Restore the original host header for proper api-version discovery and such
            context.Request.Host = _host;

            // Store the request id and stopwatch in the environment so they can be used from a diagnostics middleware
            context.Request.Set("__RequestId__", forwarderRequestId);
            context.Request.Set("__RequestDeliveryId__", request.DeliveryID);
            // This overrides the 200 set by ApplyPayloadToOwinEnvironment, so a pipeline that
            // never sets a status answers 500.
            context.Response.StatusCode = 500;
            var started = Stopwatch.StartNew();
            context.Set("__RequestReceivedStopWatch__", started);

            Exception exc = null;
            var method = context.Request.Method;
            var scheme = context.Request.Scheme;
            var host = context.Request.Host.Value;
            var path = context.Request.Path.Value;
            _logger.LogDebug("{method} {scheme}://{host}{path}", method, scheme, host, path);
            try
            {
                // Dispatch
                await _nextMiddleware.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception ex) { exc = ex; }

            // Serialize and send the response.
            var label = string.Empty;
            var statusCode = 0;
            var elapsed = started.ElapsedMilliseconds;
            var response = new TrouterResponse()
            {
                RequestId = forwarderRequestId,
                DeliveryId = request.DeliveryID
            };

            if (exc == null)
            {
                response.StatusCode = statusCode = context.Response.StatusCode;
                _logger.LogTrace("{StatusCode} {time}ms {method} {scheme}://{host}{path}{label}", response.StatusCode, elapsed, method, scheme, host, path, label);

                foreach (var key in context.Response.Headers.Keys)
                {
                    response.Headers.Add(key, context.Response.Headers[key]);
                }

                // The cast requires Response.Body to still be the SlabOutputStream placed by
                // ApplyPayloadToOwinEnvironment. The detached buffer is copied into a plain array
                // and released when the using block ends.
                using (var owned = ((SlabOutputStream)context.Response.Body).DetachBuffer())
                {
                    response.ResponseBody = owned.ArraySegment.ToArray();
                }
            }
            else
            {
                var severe = false;

                // Only an AggregateException whose flattened inner exceptions are all
                // HttpListenerException or IOException is logged at trace level. Any other
                // exception, aggregated or not, is logged as an error. Either way the reply is a
                // bare 500 with no headers or body.
                if (exc is AggregateException ae)
                {
                    foreach (var innerEx in ae.Flatten().InnerExceptions)
                    {
                        if (!(innerEx is HttpListenerException) && !(innerEx is IOException))
                        {
                            severe = true;
                            break;
                        }
                    }
                }
                else { severe = true; }

                statusCode = 500;

                if (severe)
                {
                    _logger.LogError("{statusCode} {time}ms {method} {scheme}://{host}{path}{label}\r\nEx: {exc}", statusCode, elapsed, method, scheme, host, path, label, exc);
                }
                else
                {
                    _logger.LogTrace("{statusCode} {time}ms {method} {scheme}://{host}{path}{label}\r\nEx: {exc}", statusCode, elapsed, method, scheme, host, path, label, exc);
                }
                response.StatusCode = statusCode;
            }

            IDisposableArraySegment<byte> compressedResponse;
            // The reply frame mirrors the request frame: the 8-byte tunnel request id followed by
            // the serialized TrouterResponse.
            using (var ms = new SlabOutputStream())
            {
                ms.WriteLong(tunnelRequestId);
                response.Serialize(ms);
                compressedResponse = ms.DetachBuffer();
            }

            using (compressedResponse)
            {
                // Up to 12 attempts, with pauses of 50, 100, ... 550 ms before attempts 1 to 11,
                // about 3.3 seconds of waiting in total. If every attempt fails, the reply is
                // dropped.
                for (var attempt = 0; attempt < 12; ++attempt)
                {
                    if (attempt > 0)
                    {
                        await Task.Delay(50 * attempt).ConfigureAwait(false);
                    }

                    // The registry is read on every attempt, so a replacement connection
                    // registered under the same key during the pauses is used.
                    if (Registry.TryGetValue(RegistryKey, out var st))
                    {
                        try
                        {
                            await st._ws.Send(compressedResponse.ArraySegment, WebsocketDataType.Binary).ConfigureAwait(false);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Only a failure on the final attempt is logged as an error; earlier
                            // failures go to trace because another attempt follows.
                            if (attempt == 12 - 1)
                            {
                                _logger.LogError(ex,
                                    "Failed sending tunnel {Id} ({IPAddress}) response {tunnelRequestId}. Attempt {attempt}",
                                    Id, IPAddress, tunnelRequestId, attempt);
                            }
                            else
                            {
                                _logger.LogTrace(ex,
                                    "Failed sending tunnel {Id} ({IPAddress}) response {tunnelRequestId}. Attempt {attempt}",
                                    Id, IPAddress, tunnelRequestId, attempt);
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "No tunnel for sending tunnel {Id} ({IPAddress}) response {tunnelRequestId}. Attempt {attempt}",
                            Id, IPAddress, tunnelRequestId, attempt);
                    }
                }
            }
        }

        #endregion Event handlers

        internal static void ApplyPayloadToOwinEnvironment(TrouterRequest request, IDictionary<string, object> env)
        {
            env["owin.RequestMethod"] = request.HttpMethod.ToUpperInvariant();
            var relativePath = request.PathAndQuery;
            var absolute = new Uri("http://localhost" + (relativePath.StartsWith("/", StringComparison.Ordinal) ? "" : "/") + relativePath);
            env["owin.RequestPath"] = Uri.UnescapeDataString(absolute.AbsolutePath);
            env["owin.RequestQueryString"] = string.IsNullOrEmpty(absolute.Query) ? string.Empty : absolute.Query.Substring(1);

            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // Each header becomes a single-value array and lookups ignore case. Two names that
            // differ only in case make Add throw ArgumentException.
            foreach (KeyValuePair<string, string> request_requestHeader in request.RequestHeaders) { requestHeaders.Add(request_requestHeader.Key, new[] { request_requestHeader.Value }); }
            env["owin.RequestHeaders"] = new HeaderDictionary(requestHeaders);

            var bytes = request.RequestBody;
            // A null or empty body yields Stream.Null, so readers see end of stream at once.
            env["owin.RequestBody"] = bytes == null || bytes.Length == 0 ? Stream.Null : new MemoryStream(bytes);
            // Protocol and scheme are fixed values rather than taken from the payload, and every
            // request gets a fresh GUID as owin.RequestId.
            env["owin.RequestProtocol"] = "HTTP/1.1";
#pragma warning disable CA1303 // Do not pass literals as localized parameters
            env["owin.RequestScheme"] = "https";
#pragma warning restore CA1303 // Do not pass literals as localized parameters
            env["owin.RequestId"] = Guid.NewGuid().ToString();
            env["owin.ResponseHeaders"] = new HeaderDictionary(new Dictionary<string, string[]>());
            // OnDataReceivedAsync later casts Response.Body back to this type to detach the
            // written bytes.
            env["owin.ResponseBody"] = new SlabOutputStream();
            env["owin.ResponseStatusCode"] = 200;
        }

        public void Disconnect()
        {
            _ws.Disconnect();
        }
    }
}
