using System;

using Microsoft.R9.Extensions.StrongId;

namespace SocketIO.Sockets
{
    /// <summary>
    /// Specifies the reason why a <see cref="Socket" /> was disconnected.
    /// </summary>
    [StrongId(StrongIdType.Enum)]
    public enum SocketDisconnectReason
    {
        /// <summary>
        /// No reason specified.
        /// </summary>
        None,

        /// <summary>
        /// The <see cref="Socket" /> was disconnected by the server.
        /// </summary>
        ServerInitiated,

        /// <summary>
        /// The <see cref="Socket" /> was disconnected by the client (i.e., a disconnect request was received for the socket).
        /// </summary>
        ClientInitiated,

        /// <summary>
        /// The <see cref="Socket" /> failed to establish a <see cref="ITransport" />, and <see cref="Socket.ConnectTimeout" /> elapsed.
        /// </summary>
        ConnectTimeout,

        /// <summary>
        /// The <see cref="Socket" /> did not detect activity on its <see cref="ITransport" /> for <see cref="Socket.InactivityTimeout" />.
        /// </summary>
        InactivityTimeout,

        /// <summary>
        /// The <see cref="Socket" />'s <see cref="ITransport" /> was lost.
        /// </summary>
        TransportLost,

        /// <summary>
        /// The <see cref="ITransport" />'s underlying network connection was reset.
        /// </summary>
        TransportReset,

        /// <summary>
        /// The underlying network connection was cleanly closed by the server.
        /// </summary>
        TransportClosedRemotely,

        /// <summary>
        /// The server experienced an error sending data on the underlying network connection.
        /// </summary>
        TransportErrorSending,

        /// <summary>
        /// The server experienced an error receiving data on the underlying network connection.
        /// </summary>
        TransportErrorReceiving,

        /// <summary>
        /// The server received a message exceeding an internal hard-coded size limit.
        /// </summary>
        TransportExceededMessageSizeLimit,

        /// <summary>
        /// No specific reason for disconnection was identified.
        /// </summary>
        Unspecified,

        /// <summary>
        /// Not set by <see cref="Socket" />; callers count it as server initiated.
        /// </summary>
        BadConnection,

        /// <summary>
        /// Not set by <see cref="Socket" />, which tells a duplicate by the "0:::dup" frame and
        /// <see cref="ServerInitiated" />.
        /// </summary>
        Duplicate,

        /// <summary>
        /// Other names that callers use for <see cref="ServerInitiated" /> and <see cref="ConnectTimeout" />.
        /// </summary>
        ServerInitiatedDisconnect = ServerInitiated,
        ConnectionTimeout = ConnectTimeout,
    }
}
