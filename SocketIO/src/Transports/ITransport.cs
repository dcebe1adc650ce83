namespace SocketIO.Transports
{
    using System;
    using System.Threading.Tasks;

    using Common.Tracking;

    using Microsoft.Owin;

    using TrouterLibrary.Interfaces;

    /// <summary>
    /// One way of carrying a socket's frames (websocket or long polling). The socket sets the
    /// callbacks before Connect and clears them when it lets go of the transport.
    /// </summary>
    public interface ITransport
    {
        TransportType Type { get; }

        /// <summary>Why the transport closed; Unknown while it is open.</summary>
        TransportCloseReason CloseReason { get; }

        bool MemoryScrub { get; set; }

        bool BufferPooling { get; set; }

        TimeSpan LongPollDuration { get; set; }

        TimeSpan TransmitTimeout { get; set; }

        TimeSpan KeepAliveInterval { get; set; }

        void Connect();

        void Disconnect();

        /// <summary>Serves a long poll GET: answers with the frames queued or sent while it waits.</summary>
        Task Poll(IOwinContext context);

        /// <summary>Serves a long poll POST: hands the frames in its body to OnDataReceived.</summary>
        Task Post(IOwinContext context);

        Task Send(ArraySegment<byte> data, RequestDetails details = null);

        void Received(ArraySegment<byte> data, TimingDetails timing = null);

        Action<ITransport, ArraySegment<byte>, TimingDetails> OnDataReceived { get; set; }

        Action<ITransport, ArraySegment<byte>> OnDataSent { get; set; }

        Action<ITransport> OnConnected { get; set; }

        Action<ITransport> OnDisconnected { get; set; }

        Action<ITransport> OnConnectTimedOut { get; set; }
    }
}
