using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Common.TestableHumbleProxies
{
    /// <summary>
    /// The real <see cref="IClientWebSocket"/>: each member hands on to a <see cref="ClientWebSocket"/>.
    /// </summary>
    public sealed class ClientWebSocketProxy : IClientWebSocket
    {
        private readonly ClientWebSocket _webSocket = new ClientWebSocket();

        public ClientWebSocketOptions Options => _webSocket.Options;

        public WebSocketCloseStatus? CloseStatus => _webSocket.CloseStatus;

        public string CloseStatusDescription => _webSocket.CloseStatusDescription;

        public WebSocketState State => _webSocket.State;

        public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
            => _webSocket.CloseAsync(closeStatus, statusDescription, cancellationToken);

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => _webSocket.ConnectAsync(uri, cancellationToken);

        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            => _webSocket.ReceiveAsync(buffer, cancellationToken);

        public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            => _webSocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);

        public void Abort() => _webSocket.Abort();

        public void Dispose() => _webSocket.Dispose();
    }
}
