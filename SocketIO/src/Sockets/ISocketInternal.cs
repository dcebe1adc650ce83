namespace SocketIO.Sockets
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;

    using SocketIO.Transports;

    /// <summary>
    /// A socket as its manager and the middleware drive it: transports, timers and kills.
    /// </summary>
    public interface ISocketInternal : ISocket
    {
        ITransport Transport { get; }

        bool ShouldKillInactive { get; }

        Stopwatch HeartbeatStopwatch { get; }

        TimeSpan HeartbeatAfter { get; }

        /// <summary>Attaches the transport and completes once it is connected.</summary>
        Task Connect(ITransport transport);

        void SendHeartbeat();

        void Kill();

        void DisconnectInternal(bool duplicate);
    }
}
