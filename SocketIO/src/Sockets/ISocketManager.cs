namespace SocketIO.Sockets
{
    using System;

    using Microsoft.Extensions.Logging;

    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Keeps the sockets by secret id and scans them for inactivity and heartbeats.
    /// </summary>
    public interface ISocketManager
    {
        ILogger Logger { get; }

        /// <summary>How many inactive sockets may be killed per second.</summary>
        int MaxInactivityTimeoutDisconnectRatePerSecond { get; set; }

        /// <summary>The least time between two scans.</summary>
        TimeSpan InactivityScanInterval { get; set; }

        int LookupCount { get; }

        /// <summary>The socket with the id, or a new one made and kept under it.</summary>
        SocketManager.LookupResult TryGetOrCreate(string socketID, out Socket socket, ISocketIOPerfCounters perfCounters);

        /// <summary>Null for an unknown id.</summary>
        ISocket GetInstance(string socketId);

        /// <summary>False when no socket is kept under the id.</summary>
        bool RemoveSocket(string id);
    }
}
