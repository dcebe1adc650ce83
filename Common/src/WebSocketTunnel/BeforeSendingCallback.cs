/*
 * Called before sending; it receives only the request id.
 */
namespace Common.WebSocketTunnel
{
    public delegate void BeforeSendingCallback(int requestId);
}
