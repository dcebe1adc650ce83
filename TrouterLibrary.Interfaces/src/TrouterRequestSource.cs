namespace TrouterLibrary.Interfaces
{
    /// <summary>
    /// Values are hard-coded in TrouterRequestSourceExtensions, so keep the numbers stable.
    /// </summary>
    public enum TrouterRequestSource
    {
        /// <summary>
        /// Trouter requests that come from Forwarder
        /// </summary>
        Forwarder = 0,
        /// <summary>
        /// Trouter requests that come from Message Store
        /// </summary>
        MessageStore = 1,

        /// <summary>
        /// Requests that come from a client.
        /// </summary>
        TrouterClient = 2,

        /// <summary>
        /// Requests the forwarder sends straight to the node that holds the connection.
        /// </summary>
        DirectForwarderRequest = 3,

        /// <summary>
        /// Requests sent in-process by a forwarder that runs in the same host.
        /// </summary>
        LiveSend = 4,

        /// <summary>
        /// Requests replayed from the message store by the node itself.
        /// </summary>
        MStore = 5,

        /// <summary>
        /// Any other source.
        /// </summary>
        Other = 6,
    }
}
