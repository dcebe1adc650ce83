namespace SocketIO.Sockets
{
    using System;

    using TrouterLibrary.Interfaces;

    /// <summary>
    /// What a socket tells about itself, for logs, events and tallies.
    /// </summary>
    public interface ISocketProperties
    {
        string SecretId { get; }

        SocketState State { get; }

        /// <summary>Unknown while the socket has no transport.</summary>
        TransportType TransportType { get; }

        SocketDisconnectReason DisconnectReason { get; }

        /// <summary>Whatever the application keeps with the socket; disposed with the socket when it is IDisposable.</summary>
        object Extension { get; set; }

        /// <summary>Unix time in milliseconds of the last data received, 0 before any.</summary>
        long LastDataReceiveTimestamp { get; }

        /// <summary>How long a long poll waits for data before it answers with a noop.</summary>
        TimeSpan LongPollDuration { get; set; }
    }
}
