using System.Runtime.Serialization;

namespace TrouterLibrary.Trouter.Model
{
    /// <summary>
    /// The reason for why the Trouter's server side closed the connection.
    /// </summary>
    [DataContract]
    public enum ServerInitiatedDisconnectReason
    {
        /// <summary>
        /// Numeric values are explicit and are looked up by index in
        /// ServerInitiatedDisconnectReasonExtensions, so reordering or renumbering them changes the
        /// reported names.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// When a client connects with the same client ID, the Trouter server will disconnect the earlier
        /// client in favor of the newly connecting client. Depending on how long this client has been connected
        /// it may still have an open socket connection to its consumer.
        /// </summary>
        [EnumMember]
        Duplicate = 1,

        /// <summary>
        /// The client's connection has expired due to being connected for its max connection duration.
        /// </summary>
        [EnumMember]
        Expired = 2,

        /// <summary>
        /// Trouter is being gracefully shut down externally.
        /// </summary>
        [EnumMember]
        ShutDown = 3,

        /// <summary>
        /// Trouter has observed that it has paused on a VM, and it needs
        /// to close all clients at the moment it has observed that.  This is done in response
        /// to the count of healthy nodes going to 0.
        /// </summary>
        [EnumMember]
        VMPause = 4,

        /// <summary>
        /// An external administrative has has requested the client to disconnect via our incoming HTTP API.
        /// This can be done if a Trouter instance is being drained for example.
        /// </summary>
        [EnumMember]
        AdminRequest = 5,

        /// <summary>
        /// Trouter had been notified that the consumer's service token that had previously been issued is
        /// now revoked and it is required to terminate any active connections.
        /// </summary>
        [EnumMember]
        AuthRevoked = 6
    }
}
