namespace TrouterLibrary.Interfaces
{
    /// <summary>
    /// This enum contains responder component.
    /// </summary>
    public enum ResponseGeneratedBy
    {
        /// <summary>
        /// Numeric values are fixed and mirrored by the ResponseGeneratedByExtensions lookup array;
        /// renumbering breaks that mapping.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// ResponseGeneratedBy can be marked as Server only if something wrong happens on the server side(Internal Server Error type of errors).
        /// </summary>
        Server = 1,
        /// <summary>
        /// ResponseGeneratedBy can be marked as Client in case if some validation rule failed(BadRequest type of the errors due to invalid input).
        /// </summary>
        Client = 2,
        /// <summary>
        /// Set when the client answers only after the timeout has passed.
        /// </summary>
        ClientAfterTimeout = 3,
        ClientLib = 4,
        /// <summary>
        /// C2C call failed, and target client sent Ack the second time
        /// </summary>
        ClientLibAfterTimeout = 5,
        /// <summary>
        /// This indicator shows that client is failing on response from forwarder.
        /// </summary>
        Forwarder = 6,
        /// <summary>
        /// The node answered itself, without reaching a client.
        /// </summary>
        Trouter = 7,
        ClientDisconnect = 8,
        ClientTimeout = 9,
        ClientError = 10,
        ClientBadRequest = 11,
        /// <summary>
        /// The client's answer was meant for the caller as it is.
        /// </summary>
        ClientIntended = 12,
    }
}
