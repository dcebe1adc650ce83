namespace TrouterLibrary.Interfaces
{
    /// <summary>
    /// Transport type used for specific handshake
    /// </summary>
    public enum TransportType
    {
        /// <summary>
        /// Values index the TransportTypeCodeGenerated lookup array, so keep the numbers stable.
        /// </summary>
        Unknown = 0,
        WebSocket = 1,
        XhrPolling = 2,

        /// <summary>
        /// Another name that callers use for the websocket transport, which here always runs over HTTPS.
        /// </summary>
        WebsocketHttps = WebSocket,
    }
}
