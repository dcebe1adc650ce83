namespace TrouterLibrary.Trouter.Core
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.RateLimiter;
    using Common.Tasks;
    using Common.Util;
    using Microsoft.Extensions.Logging;
    using Microsoft.R9.Extensions.Diagnostics;
    using TrouterLibrary.Interfaces;
    using TrouterLibrary.Trouter.Logging;
    using TrouterLibrary.Trouter.Model;
    using TrouterLibrary.Trouter.Services;
    using SocketIO.Utils;
    using LogContext = TrouterLibrary.Trouter.Logging.LogContext;
    using SocketIO.Sockets;

    /// <summary>
    /// A class responsible for graceful socket disconnection during service shutdown.
    /// </summary>
    public sealed class SocketMaintenance
    {
        /// <summary>
        /// Trouter client library configures clients to disconnect 6 seconds after receiving the disconnect event.
        /// This constant is used to tell clients that if they haven't reconnected to us in 3 seconds they should back off.
        /// </summary>
        public const double WaitTimeAfterSocketDisconectInSeconds = 3;

        public delegate Uri GetReconnectUrlDelegate(string host);
        public delegate bool ShouldDisconnectDelegate(ISocket socket, out ServerInitiatedDisconnectReason reason);

        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ITrouterConfiguration _config;
        private readonly ITrouterMetrics _metrics;
        private readonly ISocketDictionary _sockets;
        private readonly GetReconnectUrlDelegate _getReconnectUrlDelegate;
        private readonly ShouldDisconnectDelegate _shouldDisconnect;
        private readonly ITrouterPerfCounters _perfCounters;
        private readonly ExecutionThrottler _disconnectThrottler = new ExecutionThrottler();
        private readonly ExecutionThrottler _drainingThrottler = new ExecutionThrottler();
        private readonly ExecutionThrottler _scanThrottler = new ExecutionThrottler { MinTimeBetweenRuns = TimeSpan.FromSeconds(5) };
        private readonly ExecutionThrottler _tallyThrottler = new ExecutionThrottler { MinTimeBetweenRuns = TimeSpan.FromSeconds(30) };

        private CancellationTokenSource _scanCancel;

        public TimeSpan WarningInterval { get; set; } = TimeSpan.FromMinutes(1);
        public double MaxDisconnectsPerSecond
        {
            get => _disconnectThrottler.MaxRatePerSecond;
            set => _disconnectThrottler.MaxRatePerSecond = value;
        }
        public double MaxDrainDisconnectsPerSecond
        {
            get => _drainingThrottler.MaxRatePerSecond;
            set => _drainingThrottler.MaxRatePerSecond = value;
        }
        public TimeSpan MinScanInterval
        {
            get => _scanThrottler.MinTimeBetweenRuns;
            set => _scanThrottler.MinTimeBetweenRuns = value;
        }
        public TimeSpan SocketTallyInterval
        {
            get => _tallyThrottler.MinTimeBetweenRuns;
            set => _tallyThrottler.MinTimeBetweenRuns = value;
        }

        public SocketMaintenance(ILoggerFactory loggerFactory, ITrouterConfiguration config, ITrouterMetrics metrics, ISocketDictionary sockets, GetReconnectUrlDelegate getReconnectUrlDelegate, ITrouterPerfCounters perfCounters, ShouldDisconnectDelegate shouldDisconnectOverride = null)
        {
            _loggerFactory = loggerFactory;
            _logger = _loggerFactory.CreateLogger("SocketMaintenance");
            _config = config;
            _metrics = Throws.IfNull(metrics, nameof(metrics));
            _sockets = Throws.IfNull(sockets, nameof(sockets));
            _getReconnectUrlDelegate = Throws.IfNull(getReconnectUrlDelegate, nameof(getReconnectUrlDelegate));
            _perfCounters = Throws.IfNull(perfCounters, nameof(perfCounters));
            _shouldDisconnect = shouldDisconnectOverride ?? ShouldDisconnect;
        }

        public bool ShouldDisconnect(ISocket socket, out ServerInitiatedDisconnectReason reason)
        {
            // Don't assert, but still be safe if socket doesn't have extension
            if (!(socket.Extension is SocketExtension ext))
            {
                reason = ServerInitiatedDisconnectReason.None;
                return false;
            }

            // A socket within WarningInterval of expiry, or already past it, counts as expired,
            // for example one expiring in 40 seconds with a one-minute interval.
            if (ext.ExpirationTime - DateTime.UtcNow <= WarningInterval)
            {
                reason = ServerInitiatedDisconnectReason.Expired;
                return true;
            }

            reason = ServerInitiatedDisconnectReason.None;
            return false;
        }

        private void DisconnectSocket(ISocket socket)
        {
            // A socket that is closing, closed or in error is skipped so it is not disconnected
            // twice.
            if (socket.State == SocketState.Closing || socket.State == SocketState.Closed || socket.State == SocketState.Error)
            {
                return;
            }

            var ext = (SocketExtension)socket.Extension;
            if (ext == null)
            {
                _logger.LogWarning("Socket extension null in DisconnectSocket, Id: {SecretId}", TelemetryUtils.ScrubSocketSecretId(socket.SecretId));
                return;
            }
            _logger.LogInformation(new LogContext()
            {
                ConnectionId = ext.ConnectionId,
                ConnectedClientId = ext.ConnectedClientID,
                Version = ext.ServiceVersion,
                EventType = "Socket expired"
            }.ToString());
            socket.Disconnect(false);
        }

        // Continually runs socket maintenance.
        // Only runs one maintenance cycle at a time so if called concurrently it will cancel the first invocation.
        public async Task Run()
        {
            // Cancels the previous run's loops, including its tally and drain tasks, before
            // starting new ones under a fresh token.
            _scanCancel?.Cancel();
            _scanCancel = new CancellationTokenSource();
            // Tally and drain run in the background alongside the scan loop and stop with the same
            // token.
            TallySockets(_scanCancel.Token).ContinueAsynchronously(_logger);
            DrainSockets(_scanCancel.Token).ContinueAsynchronously(_logger);
            while (!_scanCancel.IsCancellationRequested)
            {
                try
                {
                    await ScanOnce(_scanCancel.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogCritical("Unexpected exception during SocketMaintenance scan: {Exception}", ex);
                    // After a failure the loop waits a scan interval so a repeating error does not
                    // spin.
                    await MinScanInterval.DelayDontThrow(_scanCancel.Token).ConfigureAwait(false);
                }

                await _scanThrottler.DelayNext(_scanCancel.Token).ConfigureAwait(false);
            }
        }

        private async Task TallySockets(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var socket in _sockets.Sockets)
                {
                    // Remove null extension fixes _trace on _logger recursion loop during CTS shutdown
                    // This works because prometheus expects a diff of increment/decrement, not atomically resolved counts
                    if (socket.Extension is SocketExtension ext)
                    {
                        string clientType = Util.GetTrouterClientType(ext.ClientHeader);

                        _metrics.SendConcurrentConnectionEvent(clientType, ext.ServiceVersion, ext.IsIpv6, ext.EntryPointType);
                    }
                }
                await _tallyThrottler.DelayNext(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Disconnects all sockets and waits for up to a few seconds before shutting down socket maintenance.
        /// </summary>
        /// <param name="maximumDuration">The maximum time before returning regardless of whether sockets have disconnected.</param>
        /// <param name="reason">Why the server is dropping all connections.</param>
        /// <returns>A task.</returns>
        public async Task DropAllAndStop(TimeSpan maximumDuration, ServerInitiatedDisconnectReason reason)
        {
            // A zero interval would divide by zero in the disconnect rate below.
            if (maximumDuration <= TimeSpan.Zero)
            {
                Throws.ArgumentOutOfRangeException(nameof(maximumDuration), maximumDuration, "must be positive");
            }

            // Stops normal maintenance first so it does not warn the same sockets while they are
            // being dropped.
            _scanCancel?.Cancel();
            if (_sockets.Count <= 0)
            {
                _logger.LogInformation("No connections established, skipping graceful disconnect.");
                return;
            }

            // Prefer the default warning interval if maximum duration is long enough, else half of maximum duration.
            // When maximumDuration is low this ensures some sockets will be disconnected.
            var newWarningInterval = TimeSpan.FromSeconds(Math.Min(WarningInterval.TotalSeconds, maximumDuration.TotalSeconds / 2.0));

            // Mimic SocketMaintenance's "DropSockets" algorithm. Initial socket disconnect warning period, followed by gradual socket disconnect.
            // ShouldDisconnect returns true if (socket.ExpirationTime - UTCNow <= WarningInterval)
            // Replace ShouldDisconnect intended for socket expiration with ShouldDisconnect intended to drop all sockets
            ShouldDisconnectDelegate drain = (ISocket s, out ServerInitiatedDisconnectReason why) => { why = reason; return true; };
            var dropper = new SocketMaintenance(_loggerFactory, _config, _metrics, _sockets, _getReconnectUrlDelegate, _perfCounters, drain)
            {
                WarningInterval = newWarningInterval,
                MaxDisconnectsPerSecond = Math.Max(MaxDisconnectsPerSecond, 1.2 * (_sockets.Count / (maximumDuration - newWarningInterval).TotalSeconds))
            };
            // This source is never disposed; its timer ends the wait once maximumDuration has
            // passed.
            CancellationToken cancelationToken = new CancellationTokenSource(maximumDuration).Token;
            try
            {
                // Initial Scan - send reconnect event and trigger start of disconnect timer
                await dropper.ScanOnce(cancelationToken).ConfigureAwait(false);

                // Wait for warning interval (all server notified)
                await Task.Delay(dropper.WarningInterval, cancelationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException oce)
            {
                _logger.LogError(oce, "DropAllAndStop did not finish in time");
            }
        }
        /// <summary>
        /// Scans all sockets and handles disconnecting ones that are expired.
        /// </summary>
        private async Task ScanOnce(CancellationToken cancel)
        {
            foreach (var socket in _sockets.Sockets)
            {
                if (cancel.IsCancellationRequested)
                {
                    break;
                }
                var ext = socket.Extension as SocketExtension;
                // Sockets already warned are skipped, so each socket goes through
                // WarnThenDisconnect once.
                if (ext != null && !ext.IsExpirationWarningSent && _shouldDisconnect(socket, out var reason))
                {
                    // The throttler spaces the warnings to spread reconnects; if it returns false
                    // the socket is not warned.
                    if (await _disconnectThrottler.DelayNext(cancel).ConfigureAwait(false))
                    {
                        WarnThenDisconnect(socket, ext, reason);
                    }
                }
            }
        }

        /// <summary>
        /// Triggered by topology changes, when the local server is no longer expected to serve traffic.
        /// Drains all sockets connected before DrainConnectedBeforeTimestamp.
        /// </summary>
        private async Task DrainSockets(CancellationToken cancel)
        {
            // Checks every second until cancelled; the drain setting is read each time, so
            // changing it takes effect without restart.
            while (await TimeSpan.FromSeconds(1).DelayDontThrow(cancel).ConfigureAwait(false))
            {
                // A value of 0 turns off draining for the host.
                if (_config.DrainConnectedBeforeTimestampMsec > 0)
                {
                    foreach (var socket in _sockets.Sockets)
                    {
                        var ext = socket.Extension as SocketExtension;
                        var drain = ext != null &&
                            !ext.IsExpirationWarningSent &&
                            (ext.AllocationTime.ToUnixTimestamp() < _config.DrainConnectedBeforeTimestampMsec &&
                            await _drainingThrottler.DelayNext(cancel).ConfigureAwait(false));
                        if (drain)
                        {
                            WarnThenDisconnect(socket, ext, ServerInitiatedDisconnectReason.AdminRequest);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends reconnection event, waits for a while and then hard disconnect socket.
        /// </summary>
        /// <param name="socket">Disconnects.</param>
        /// <param name="ext">Extension of the socket.</param>
        private void WarnThenDisconnect(ISocket socket, SocketExtension ext, ServerInitiatedDisconnectReason reason)
        {
            var log = new LogContext { ConnectionId = ext.ConnectionId, ConnectedClientId = ext.ConnectedClientID, Version = ext.ServiceVersion };

            // Could potentially come from many sources between Scan & WarningInterval expiration
            ext.IsExpirationWarningSent = true;
            // Used to know socket reconnection reason, i.e. server shutdown initiated
            ext.ServerInitiatedDisconnectReason = reason;
            var sendReconnectToGlobal = true;
            try
            {
                var hostName = _config.DrainAllConnectionsHost;
                // Admin drains with a configured host are sent to that host; any other case, or an
                // exception, falls back to global.
                if (reason == ServerInitiatedDisconnectReason.AdminRequest)
                {
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        var url = _getReconnectUrlDelegate(hostName).AbsoluteUri;
                        socket.SendEventReconnectToHost(url);
                        _perfCounters.ReconnectToHost();
                        _logger.LogInformation(log.SetEventType($"Sending reconnect to host event with url={url}"));
                        sendReconnectToGlobal = false;
                    }
                }
                else if (reason != ServerInitiatedDisconnectReason.Expired)
                {
                    socket.SendEventReconnectToSelf();
                    _perfCounters.ReconnectToSelf();
                    _logger.LogInformation(log.SetEventType("Sending reconnect to self event"));
                    sendReconnectToGlobal = false;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(log.SetEventType($"Exception when reconnecting: {e.ToString()}"));
            }
            finally
            {
                if (sendReconnectToGlobal)
                {
                    socket.SendEventReconnectToGlobal();
                    _perfCounters.ReconnectToGlobal();
                    _logger.LogInformation(log.SetEventType("Sending reconnect to global event"));
                }
            }

            // Waits WarningInterval minus at most 3 seconds; for example a 60-second interval
            // waits 57 seconds, and a 6-second interval waits 4.
            Task.Delay(WarningInterval - TimeSpan.FromSeconds(Math.Min(WaitTimeAfterSocketDisconectInSeconds, WarningInterval.TotalSeconds / 3))).ContinueWith(t =>
            {
                // Signals a complete socket disconnect
                DisconnectSocket(socket);
            }).ContinueAsynchronously(_logger);
        }
    }
}
