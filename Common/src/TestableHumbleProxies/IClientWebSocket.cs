/*
 * Has the same members as ClientWebSocket, so a socket can be swapped out behind this interface.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Common.TestableHumbleProxies
{
    public interface IClientWebSocket : IDisposable
    {

        ClientWebSocketOptions Options { get; }
        WebSocketCloseStatus? CloseStatus { get; }
        string CloseStatusDescription { get; }
        WebSocketState State { get; }

        Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken);

        /// <summary>
        /// When backed by ClientWebSocket, set Options before ConnectAsync, because option changes
        /// are rejected once connecting has started.
        /// </summary>
        Task ConnectAsync(Uri uri, CancellationToken cancellationToken);

        Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);

        /// <summary>
        /// Passing endOfMessage as false sends a fragment, and the message continues with the next
        /// SendAsync.
        /// </summary>
        Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken);

        /// <summary>
        /// Abort ends the socket at once, without a close handshake.
        /// </summary>
        void Abort();
    }
}
