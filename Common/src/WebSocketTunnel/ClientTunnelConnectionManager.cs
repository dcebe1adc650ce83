using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Common.Awaiting;
using Common.DataStructures;
using Common.Pooling;
using Common.Tasks;
using Common.TestableHumbleProxies;
using Microsoft.Extensions.Logging;

namespace Common.WebSocketTunnel
{
    /// <summary>
    /// Client side of the websocket tunnels. One tunnel is kept per target (scheme, host, port and
    /// lane) and opened on first use. A request goes out as one binary message, the tunnel request
    /// id (8 bytes) followed by the serialized TrouterRequest; the server answers with the same id
    /// followed by the serialized TrouterResponse, which completes the waiting send. A tunnel that
    /// closes fails the requests still waiting on it and is opened anew by the next send.
    /// </summary>
    public sealed class ClientTunnelConnectionManager
    {
        private const int ReceiveBufferSize = 16 * 1024;

        public static ClientTunnelConnectionManager Manager { get; } = new ClientTunnelConnectionManager(() => new ClientWebSocketProxy());

        private readonly Func<IClientWebSocket> _clientWebSocketFactory;
        private readonly ConcurrentDictionary<TunnelTarget, Lazy<Task<Tunnel>>> _tunnels = new ConcurrentDictionary<TunnelTarget, Lazy<Task<Tunnel>>>();
        private readonly ResponseNotifyCompletionDictionary<long, TrouterResponse> _pending = new ResponseNotifyCompletionDictionary<long, TrouterResponse>();
        private long _lastTunnelRequestId;

        internal ClientTunnelConnectionManager(Func<IClientWebSocket> clientWebSocketFactory)
        {
            _clientWebSocketFactory = clientWebSocketFactory;
        }

        /// <summary>
        /// Sends the request through the tunnel to target and waits for its response. Fails with a
        /// WebSocketException when the tunnel cannot be opened or breaks, and with an
        /// OperationCanceledException when the token is cancelled first.
        /// </summary>
        public async Task<TrouterResponse> SendAsync(TunnelTarget target, int forwarderRequestId, TrouterRequest request, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
        {
            Tunnel tunnel = await GetTunnelAsync(target, loggerFactory).ConfigureAwait(false);
            long tunnelRequestId = Interlocked.Increment(ref _lastTunnelRequestId);
            ResponseNotifyCompletion<TrouterResponse> notifier = null;
            _pending.TryCreate(tunnelRequestId, cancellationToken, ref notifier);
            tunnel.Pending[tunnelRequestId] = true;
            try
            {
                using (var stream = new SlabOutputStream())
                {
                    stream.WriteLong(tunnelRequestId);
                    request.Serialize(forwarderRequestId, stream);
                    using (IDisposableArraySegment<byte> message = stream.DetachBuffer())
                    {
                        await tunnel.WebSocket.SendAsync(message.ArraySegment, request.DeliveryID, forwarderRequestId, notifier, cancellationToken).ConfigureAwait(false);
                    }
                }

                return await notifier;
            }
            finally
            {
                tunnel.Pending.TryRemove(tunnelRequestId, out _);
                // Drops the entry when the send failed and no response will come for it.
                _pending.TrySetException(tunnelRequestId, new OperationCanceledException());
            }
        }

        private async Task<Tunnel> GetTunnelAsync(TunnelTarget target, ILoggerFactory loggerFactory)
        {
            Lazy<Task<Tunnel>> opening = _tunnels.GetOrAdd(target, t => new Lazy<Task<Tunnel>>(() => OpenAsync(t, loggerFactory)));
            try
            {
                return await opening.Value.ConfigureAwait(false);
            }
            catch
            {
                _tunnels.TryRemove(new System.Collections.Generic.KeyValuePair<TunnelTarget, Lazy<Task<Tunnel>>>(target, opening));
                throw;
            }
        }

        private async Task<Tunnel> OpenAsync(TunnelTarget target, ILoggerFactory loggerFactory)
        {
            ILogger logger = loggerFactory.CreateLogger("WebSocketTunnelClient");
            var webSocket = new ReconnectingTunnelClientWebSocket(target, _clientWebSocketFactory, Guid.NewGuid(), logger);
            await webSocket.FirstConnectAsync().ConfigureAwait(false);
            var tunnel = new Tunnel(webSocket);
            ReceiveAsync(tunnel).ContinueAsynchronously(logger, nameof(ReceiveAsync));
            return tunnel;
        }

        /// <summary>Reads responses until the tunnel closes, then forgets the tunnel and fails what still waits on it.</summary>
        private async Task ReceiveAsync(Tunnel tunnel)
        {
            ReconnectingTunnelClientWebSocket webSocket = tunnel.WebSocket;
            var buffer = new byte[ReceiveBufferSize];
            var message = new SlabOutputStream();
            try
            {
                while (!webSocket.IsClosed)
                {
                    WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer)).ConfigureAwait(false);
                    if (result == null)
                    {
                        // The socket broke or was replaced; a message begun on it is lost.
                        message.Dispose();
                        message = new SlabOutputStream();
                        continue;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        OnResponse(webSocket, message);
                        message.Dispose();
                        message = new SlabOutputStream();
                    }
                }
            }
            finally
            {
                message.Dispose();
                foreach (var pending in _tunnels)
                {
                    if (pending.Value.IsValueCreated && pending.Value.Value.IsCompletedSuccessfully && pending.Value.Value.Result == tunnel)
                    {
                        _tunnels.TryRemove(pending);
                    }
                }

                foreach (long id in tunnel.Pending.Keys)
                {
                    _pending.TrySetException(id, new WebSocketException("Tunnel to " + webSocket.Target + " closed"));
                }
            }
        }

        private void OnResponse(ReconnectingTunnelClientWebSocket webSocket, SlabOutputStream message)
        {
            long tunnelRequestId = -1;
            try
            {
                using (IDisposableArraySegment<byte> bytes = message.DetachBuffer())
                using (var stream = new MemoryStream(bytes.Array, bytes.Offset, bytes.Count))
                {
                    tunnelRequestId = stream.ReadLong();
                    _pending.TrySetResponse(tunnelRequestId, TrouterResponse.Deserialize(stream));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException)
            {
                webSocket.Logger.LogError(ex, "Bad response {TunnelRequestId} on tunnel {Id} to {TunnelTarget}", tunnelRequestId, webSocket.Guid, webSocket.Target);
                _pending.TrySetException(tunnelRequestId, ex);
            }
        }

        private sealed class Tunnel
        {
            public Tunnel(ReconnectingTunnelClientWebSocket webSocket)
            {
                WebSocket = webSocket;
            }

            public ReconnectingTunnelClientWebSocket WebSocket { get; }

            /// <summary>Tunnel request ids sent on this tunnel and not answered yet.</summary>
            public ConcurrentDictionary<long, bool> Pending { get; } = new ConcurrentDictionary<long, bool>();
        }
    }
}
