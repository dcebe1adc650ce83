namespace SocketIO.Sockets
{
    using System;

    using Common.Tracking;

    /// <summary>
    /// The timeouts, options and callbacks that a handshaker sets on a new socket.
    /// </summary>
    public interface ISocketConfig : ISocketProperties
    {
        TimeSpan ConnectTimeout { get; set; }

        TimeSpan InactivityTimeout { get; set; }

        TimeSpan ClientTimeout { get; set; }

        TimeSpan HeartbeatInterval { get; set; }

        TimeSpan KeepAliveInterval { get; set; }

        TimeSpan TransmitTimeout { get; set; }

        bool MemoryScrub { get; set; }

        bool BufferPooling { get; set; }

        /// <summary>When set, the "1::" connected frame is not sent on connect.</summary>
        bool SkipConnectedMessages { get; set; }

        Action<ISocket, string, RequestDetails> OnMessage { get; set; }

        Action<ISocket> OnConnected { get; set; }

        Action<ISocket> OnDisconnected { get; set; }

        Action<ISocket> OnTerminated { get; set; }

        /// <summary>A non-null result is sent back as the ack of the event.</summary>
        Func<ISocket, string, IEventArguments, IEventArguments> OnEvent { get; set; }

        /// <summary>Returning true consumes the frame before any socket.io parsing.</summary>
        Func<ISocket, ArraySegment<byte>, bool> OnRawData { get; set; }
    }
}
