/*
 * Reasons a WebSocket closed; Unknown is zero, so it is the default.
 */
namespace Common.Owin
{
    public enum WebSocketCloseReason
    {
        Unknown,
        ClosedLocally,
        ClosedRemotely,
        ErrorReceiving,
        ErrorSending,
        ExceededMessageSizeLimit
    }
}
