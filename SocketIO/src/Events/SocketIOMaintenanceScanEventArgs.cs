using System;
using System.Collections.Generic;

namespace SocketIO.Events
{
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Carries the result of one maintenance scan. It is raised through
    /// SocketIOEvents.SendScanCompleted, which copies its arguments straight into these properties.
    /// </summary>
    public class SocketIOMaintenanceScanEventArgs
    {
        /// <summary>
        /// Gets the scan duration.
        /// </summary>
        /// <value>
        /// The scan duration.
        /// </value>
        public TimeSpan ScanDuration { get; internal set; }

        /// <summary>
        /// Gets the connected sockets by state.
        /// </summary>
        /// <value>
        /// The connected sockets by state.
        /// </value>
        public Dictionary<Sockets.SocketState, int> ConnectedSocketsByState { get; internal set; }
    }
}
