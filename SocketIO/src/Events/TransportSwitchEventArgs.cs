namespace SocketIO.Events
{
    using Sockets;
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Class TransportSwitchEventArgs.
    /// </summary>
    public class TransportSwitchEventArgs
    {
        /// <summary>
        /// Gets a value indicating whether [transport switched].
        /// </summary>
        /// <value><c>true</c> if [transport switched]; otherwise, <c>false</c>.</value>
        public bool TransportSwitched { get; private set; }

        /// <summary>
        /// Gets the old transport.
        /// </summary>
        /// <value>The old transport.</value>
        public TransportType OldTransport { get; private set; }

        /// <summary>
        /// Gets the overriden transport.
        /// </summary>
        /// <value>The overriden transport.</value>
        public TransportType OverridenTransport { get; private set; }

        /// <summary>
        /// Gets the socket properties.
        /// </summary>
        /// <value>The socket properties.</value>
        public ISocketProperties SocketProperties { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransportSwitchEventArgs" /> class.
        /// </summary>
        /// <param name="socketProperties">The socket properties.</param>
        /// <param name="transportSwitched">if set to <c>true</c> [transport switched].</param>
        /// <param name="oldTransport">The old transport.</param>
        /// <param name="newTransport">The new transport.</param>
        public TransportSwitchEventArgs(ISocketProperties socketProperties, bool transportSwitched, TransportType oldTransport, TransportType newTransport)
        {
            // The properties are set only here and have private setters, so the arguments cannot
            // change after the event is raised.
            this.SocketProperties = socketProperties;
            this.TransportSwitched = transportSwitched;
            this.OldTransport = oldTransport;
            // This holds the transport that replaced the old one, or, for a refused attempt, the
            // transport that tried to take over.
            this.OverridenTransport = newTransport;
        }
    }
}
