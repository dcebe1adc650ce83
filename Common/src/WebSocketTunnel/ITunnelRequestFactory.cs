/*
 * Creates ITunnelRequest instances.
 */
namespace Common.WebSocketTunnel
{
    public interface ITunnelRequestFactory
    {
        ITunnelRequest CreateTunnelRequest();
    }
}
