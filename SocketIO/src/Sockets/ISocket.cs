namespace SocketIO.Sockets
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Common.Tracking;

    /// <summary>
    /// A socket as the application uses it: its settings, and it sends messages and events, and
    /// disconnects.
    /// </summary>
    public interface ISocket : ISocketConfig
    {
        void SendMessage(string msg, RequestDetails details = null);

        /// <summary>Sends an event that asks for an ack and completes with the ack's arguments.</summary>
        Task<IEventArguments> SendEvent(string name, IEventArguments args, CancellationToken token);

        void SendEvent(string name, IEventArguments args);

        void SendRaw(ArraySegment<byte> bytes, RequestDetails details = null);

        void Disconnect(bool duplicate);

        void Disconnect(string data);
    }
}
