/*
 * Counters for SocketIO traffic: connects and disconnects, send and accept exceptions, long-poll
 * begin and end, bytes per message, and handshake and bad-request outcomes. ITrouterPerfCounters
 * inherits all of them.
 */
namespace TrouterLibrary.Interfaces
{
    public interface ISocketIOPerfCounters
    {
        void SocketIOConnected();
        void SocketIODisconnected();

        void WebSocketIOAcceptException();
        void SocketIOSendException();
        void SocketIOLookupCount(int count);

        void BeginLongPoll();
        void EndLongPoll();

        void MessageReceived(int numBytes);
        void MessageSent(int numBytes);

        void BadRequestLongPoll();
        void BadRequestWebSocket();

        void ConflictingLongPoll();
        void UnauthorizedHandshake();
        void AuthorizedHandshake();
        void UnknownSocketIoId();
    }
}
