using System;
using System.Linq;

using Microsoft.R9.Extensions.StrongId;

namespace SocketIO.Sockets
{
    /// <summary>
    ///     Specifies the possible states for a <see cref="Socket"/>.
    /// </summary>
    [StrongId(StrongIdType.Enum)]
    public enum SocketState
    {
        /// <summary>
        ///     The socket has been created but no connect has yet been attempted.
        /// </summary>
        /// <remarks>
        ///     From this state, a Connect may be made directly.
        /// </remarks>
        Initialized,

        /// <summary>
        ///     The socket has a <see cref="ITransport"/> established.
        /// </summary>
        /// <remarks>
        ///     From this state, a new Connect may be made directly to change the established <see cref="ITransport"/>,
        ///     or a Disconnect may be made to terminate the connection gracefully.
        /// </remarks>
        Connected,

        /// <summary>
        ///     A disconnect has been initiated, but cleanup (such as notifying the <see cref="ITransport"/>) may still be pending.
        /// </summary>
        /// <remarks>
        ///     From this state, the socket will be disconnected/terminated.
        /// </remarks>
        Disconnecting,

        /// <summary>
        ///     The socket has been disconnected successfully.
        /// </summary>
        /// <remarks>
        ///     From this state, the socket will be removed from the <see cref="SocketManager"/>.
        /// </remarks>
        Disconnected,

        /// <summary>
        ///     The socket has been fully terminated, and may be removed from internal data structures.
        /// </summary>
        Terminated,

        /// <summary>
        ///     Never set by <see cref="Socket"/>; callers check for it beside the closing states.
        /// </summary>
        Error,

        /// <summary>
        ///     Other names that callers use for <see cref="Disconnecting"/> and for the closed state
        ///     they can see, <see cref="Terminated"/>.
        /// </summary>
        Closing = Disconnecting,
        Closed = Terminated,
    }
}
