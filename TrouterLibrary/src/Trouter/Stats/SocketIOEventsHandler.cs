/*
 * Turns Socket.IO maintenance-scan and transport-switch events into metrics. After construction,
 * InitializeEventHandlers must be called once to subscribe the handlers. Scan results share one
 * stopwatch and are sent at most once per interval. Every transport switch is sent as it happens.
 * The same method also connects WebSocket disconnect-deadlock notifications to a perf counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Common.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using SocketIO.Events;
using SocketIO.Sockets;
using SocketIO.Transports;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.Stats
{
    /// <summary>
    /// Event handler to handle SocketIO events.
    /// </summary>
    public class SocketIOEventsHandler
    {
        private readonly SocketIOEvents _socketIOEvents;
        private readonly ITrouterMetrics _metrics;
        /// <summary>
        /// This field is public and mutable, and the scan handler reads it on each event, so a
        /// change takes effect at the next scan.
        /// </summary>
        public TimeSpan SocketMaintainenceMetricSendInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The stopwatch starts at construction, so the first scan is reported only after one
        /// interval has passed since the handler was created.
        /// </summary>
        private readonly Stopwatch _sinceLastSend = Stopwatch.StartNew();

        //Constructor
        public SocketIOEventsHandler(SocketIOEvents socketIOEvents, ITrouterMetrics metrics)
        {
            _socketIOEvents = Throws.IfNull(socketIOEvents, nameof(socketIOEvents));
            _metrics = Throws.IfNull(metrics, nameof(metrics));
        }

        /// <summary>
        /// Each call adds the handlers again, so a second call would report every event twice. The
        /// deadlock hook attaches to a static event on WebSocketConnection and not to this
        /// instance's events.
        /// </summary>
        public void InitializeEventHandlers(ITrouterPerfCounters perfCounters)
        {
            //Subscribing TransportSwitch events
            _socketIOEvents.OnTransportSwitchEvent += EventProvider_OnTransportTakeoverEvent;
            _socketIOEvents.OnScanCompleteEvent += EventProvider_OnScanCompleted;
            WebSocketConnection.OnLikelyDisconnectDeadlock += perfCounters.WebSocketDisconnectDeadlocked;
        }

        private void EventProvider_OnScanCompleted(object sender, SocketIOMaintenanceScanEventArgs e)
        {
            // Scans that arrive within the interval are dropped, not accumulated. With the 30
            // second default, scans at 10 s and 25 s are ignored, and a scan at 31 s sends its own
            // values and restarts the clock.
            if (_sinceLastSend.Elapsed > this.SocketMaintainenceMetricSendInterval)
            {
                _metrics.SendSocketIoScanDuration((long)e.ScanDuration.TotalMilliseconds);
                    foreach (KeyValuePair<SocketState, int> socketStateEntry in e.ConnectedSocketsByState)
                {
                    // One tally is sent for each socket state in the scan result.
                    _metrics.SendSocketIOLookupTally(socketStateEntry.Key.ToInvariantString(), socketStateEntry.Value);
                }

                _sinceLastSend.Restart();
            }
        }

        /// <summary>
        /// Event handler when control channel transport is switched.
        /// </summary>
        /// <param name="sender">Sends the event</param>
        /// <param name="e">Details of the transport switch.</param>
        private void EventProvider_OnTransportTakeoverEvent(object sender, TransportSwitchEventArgs e)
        {
            // A TransportSwitched value of false is reported with the "detected" dimension and
            // true with "switch".
            var metricDim = e.TransportSwitched ? "switch" : "detected";
            // "Unknown" is used if the socket properties are missing, the extension is not a
            // SocketExtension, or the header or user application is missing.
            var clientType = (e.SocketProperties?.Extension as SocketExtension)?.ClientHeader?.UserApplication ?? "Unknown";

            _metrics.SendTransportTakeoverMetric(metricDim, e.OldTransport.ToInvariantString(), e.OverridenTransport.ToInvariantString(), clientType);
        }
    }
}
