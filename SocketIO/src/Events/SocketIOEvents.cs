using System;
using System.Collections.Generic;

namespace SocketIO.Events
{
    using Sockets;
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Class SocketIOEvents.
    /// Implements the <see cref="SocketIO.Events.ISocketIOEvents" />
    /// </summary>
    /// <seealso cref="SocketIO.Events.ISocketIOEvents" />
    public sealed class SocketIOEvents : ISocketIOEvents
    {
        /// <summary>
        /// The empty
        /// </summary>
        private static readonly object _empty = new object();

        /// <summary>
        /// Occurs when [on transport switch event].
        /// </summary>
        public event EventHandler<TransportSwitchEventArgs> OnTransportSwitchEvent;

        /// <summary>
        /// Occurs when [on scan complete event].
        /// </summary>
        public event EventHandler<SocketIOMaintenanceScanEventArgs> OnScanCompleteEvent;

        /// <summary>
        /// Sends the transport switched on socket.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <param name="oldTransport">The old transport.</param>
        /// <param name="newTransport">The new transport.</param>
        public void SendTransportSwitchedOnSocket(ISocketProperties properties, TransportType oldTransport, TransportType newTransport)
        {
            // The sender is a shared static object rather than this instance, so handlers must not
            // rely on the sender to identify a socket. TransportSwitched is true here, which means
            // the socket really moved to the new transport.
            OnTransportSwitchEvent?.Invoke(
                _empty,
                new TransportSwitchEventArgs(properties, transportSwitched: true, oldTransport: oldTransport, newTransport: newTransport));
        }

        /// <summary>
        /// Sends the transport switch attempt on socket.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <param name="existing">The existing.</param>
        /// <param name="takeover">The takeover.</param>
        public void SendTransportSwitchAttemptOnSocket(ISocketProperties properties, TransportType existing, TransportType takeover)
        {
            // TransportSwitched is false here, which means the attempt was refused and the socket
            // kept the existing transport. The takeover transport is reported as the overridden
            // one.
            OnTransportSwitchEvent?.Invoke(_empty, new TransportSwitchEventArgs(properties, false, existing, takeover));
        }

        /// <summary>
        /// Sends the scan completed.
        /// </summary>
        /// <param name="scanDuration">Duration of the scan.</param>
        /// <param name="connectedSocketCount">The connected socket count.</param>
        public void SendScanCompleted(TimeSpan scanDuration, Dictionary<SocketState, int> connectedSocketCount)
        {
            // The caller's dictionary reference is stored as it is. Changes the caller makes after
            // this call are seen by the handlers.
            OnScanCompleteEvent?.Invoke(_empty, new SocketIOMaintenanceScanEventArgs
            {
                ScanDuration = scanDuration,
                ConnectedSocketsByState = connectedSocketCount
            });
        }
    }
}
