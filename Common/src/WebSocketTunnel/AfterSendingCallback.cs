/*
 * Called after a send, with the request id, the status and the attempt number.
 */
namespace Common.WebSocketTunnel
{
    public delegate void AfterSendingCallback(int requestId, int status, int attemptNum);
}
