/*
 * Response paths on the back tunnel: one general path and one for message store responses.
 */
namespace Common.WebSocketTunnel
{
    public static class BackTunnelUris
    {
        public const string BACKTUNNEL_RESPONSE_PATH = "/v1/response";
        public const string BACKTUNNEL_MESSAGESTORE_RESPONSE_PATH = "/v1/mstore_response";
    }
}
