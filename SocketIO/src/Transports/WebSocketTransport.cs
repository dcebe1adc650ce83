/*
 * Adapts a WebSocketConnection to the ITransport interface used by socket.io sockets.
 * Configuration properties pass straight through to the connection. Each callback setter wraps the
 * transport-level delegate in a connection-level one that supplies this transport as the first
 * argument. It stores the original delegate so the getter returns what was set. Poll and Post do
 * no work and complete at once. All data is sent and received tagged as text.
 */
namespace SocketIO.Transports
{
    using System;
    using System.Net.WebSockets;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    using Common.Owin;
    using Common.Pooling;
    using Common.Tracking;

    using Microsoft.Extensions.Logging;
    using Microsoft.Owin;
    using Microsoft.R9.Extensions.Diagnostics;

    using SocketIO.Bootstrap;

    using TrouterLibrary.Interfaces;

    public class WebSocketTransport : ITransport
    {
        /// <summary>
        /// One completed task shared by Poll and Post, so those calls allocate nothing.
        /// </summary>
        private static readonly Task _doneTask = Task.FromResult<int>(0);

        private readonly WebSocketConnection _wsc;
        private Action<ITransport, ArraySegment<byte>, TimingDetails> _onDataReceived;
        private Action<ITransport, ArraySegment<byte>> _onDataSent;
        private Action<ITransport> _onConnected;
        private Action<ITransport> _onDisconnected;
        private Action<ITransport> _onConnectTimedOut;

        public WebSocketTransport(
            ILoggerFactory loggerFactory,
            IOwinContext context,
            IWebSocketSweeper webSocketSweeper,
            SocketIOConfig socketIOConfig)
        {
            _wsc = new WebSocketConnection(loggerFactory, context, webSocketSweeper);
            // Inactivity and lifetime limits are turned off here, so the connection itself never
            // closes a socket for being idle or old.
            _wsc.InactivityTimeout = System.Threading.Timeout.InfiniteTimeSpan;
            _wsc.TimeToLive = System.Threading.Timeout.InfiniteTimeSpan;
            _wsc.MessageSizeLimitInBytes = socketIOConfig.MessageSizeLimitInBytes;
        }

        public TransportType Type => TransportType.WebSocket;

        public TransportCloseReason CloseReason
        {
            get
            {
                // Maps the connection's close reasons one to one; any other value reads as
                // Unknown.
                switch (_wsc.CloseReason)
                {
                    case WebSocketCloseReason.ClosedRemotely: return TransportCloseReason.ClosedRemotely;
                    case WebSocketCloseReason.ClosedLocally: return TransportCloseReason.ClosedLocally;
                    case WebSocketCloseReason.ErrorReceiving: return TransportCloseReason.ErrorReceiving;
                    case WebSocketCloseReason.ErrorSending: return TransportCloseReason.ErrorSending;
                    case WebSocketCloseReason.ExceededMessageSizeLimit: return TransportCloseReason.ExceededMessageSizeLimit;
                    default: return TransportCloseReason.Unknown;
                }
            }
        }

        public TimeSpan LongPollDuration { get; set; } // Not used in websockets

        public WebSocket WebSocket => _wsc.Websocket;

        public bool MemoryScrub
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _wsc.MemoryScrub;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _wsc.MemoryScrub = value;
        }

        public bool BufferPooling
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _wsc.BufferPooling;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _wsc.BufferPooling = value;
        }

        public TimeSpan TransmitTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _wsc.TransmitTimeout;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _wsc.TransmitTimeout = value;
        }

        public TimeSpan KeepAliveInterval
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _wsc.KeepAliveInterval;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _wsc.KeepAliveInterval = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)] public void Connect() => _wsc.Connect();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Disconnect() => _wsc.Disconnect();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task Poll(IOwinContext context) => _doneTask;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task Post(IOwinContext context) => _doneTask;

        /// <summary>
        /// All outgoing data is sent as Text regardless of content.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task Send(ArraySegment<byte> data, RequestDetails details) =>
            _wsc.Send(data, WebsocketDataType.Text, details);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Received(ArraySegment<byte> data, TimingDetails timing = null) =>
            _wsc.Received(data, WebsocketDataType.Text, timing);

        public Action<ITransport, ArraySegment<byte>, TimingDetails> OnDataReceived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _onDataReceived;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Setting null clears the connection's callback too; otherwise the wrapper drops
                // the connection's data type and passes this transport as the sender.
                _wsc.OnDataReceived = value == null
                    ? (Action<ArraySegment<byte>, WebsocketDataType, TimingDetails>)null
                    : (data, dataType, timing) => value(this, data, timing);
                // The field keeps the caller's delegate, not the wrapper, so the getter returns
                // the same instance that was set.
                _onDataReceived = value;
            }
        }

        public Action<ITransport, ArraySegment<byte>> OnDataSent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _onDataSent;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Same pattern as OnDataReceived: null clears the connection's callback, and
                // otherwise the data type is dropped and this transport is passed along.
                _wsc.OnDataSent = value == null
                    ? (Action<ArraySegment<byte>, WebsocketDataType>)null
                    : (data, dataType) => value(this, data);
                _onDataSent = value;
            }
        }

        public Action<ITransport> OnConnected
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _onConnected;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Each assignment replaces the connection's callback with a new wrapper, so +=
                // rebuilds it around the combined delegate and only the latest value is called.
                _wsc.OnConnected = value == null ? (Action)null : () => value(this);
                _onConnected = value;
            }
        }

        public Action<ITransport> OnDisconnected
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _onDisconnected;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Same wrap-and-store pattern as OnConnected.
                _wsc.OnDisconnected = value == null ? (Action)null : () => value(this);
                _onDisconnected = value;
            }
        }

        public Action<ITransport> OnConnectTimedOut
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _onConnectTimedOut;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Same wrap-and-store pattern; null clears the connection's callback.
                _wsc.OnConnectTimedOut = value == null ? (Action)null : () => value(this);
                _onConnectTimedOut = value;
            }
        }
    }
}
