namespace SocketIO.Transports
{
    /// <summary>
    /// Why a transport closed; the socket turns it into its SocketDisconnectReason.
    /// </summary>
    public enum TransportCloseReason
    {
        Unknown,
        ClosedLocally,
        ClosedRemotely,
        ErrorReceiving,
        ErrorSending,
        ExceededMessageSizeLimit,
        ConnectTimeout,
    }
}
