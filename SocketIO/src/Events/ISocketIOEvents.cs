using System;
using System.Collections.Generic;

namespace SocketIO.Events
{
    using Sockets;
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Reports transport switches and scan results of the sockets to whoever listens.
    /// </summary>
    public interface ISocketIOEvents
    {
        event EventHandler<TransportSwitchEventArgs> OnTransportSwitchEvent;

        event EventHandler<SocketIOMaintenanceScanEventArgs> OnScanCompleteEvent;

        /// <summary>The socket moved from oldTransport to newTransport.</summary>
        void SendTransportSwitchedOnSocket(ISocketProperties properties, TransportType oldTransport, TransportType newTransport);

        /// <summary>A takeover transport was refused; the socket kept existing.</summary>
        void SendTransportSwitchAttemptOnSocket(ISocketProperties properties, TransportType existing, TransportType takeover);

        void SendScanCompleted(TimeSpan scanDuration, Dictionary<SocketState, int> connectedSocketCount);
    }
}
