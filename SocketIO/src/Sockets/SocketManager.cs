/*
 * Keeps the registry of live socket.io sockets keyed by ID, creating, finding and removing them
 * while a perf counter tracks how many there are. The constructor starts a background loop that
 * walks every registered socket. The loop kills sockets flagged as inactive at a throttled rate,
 * sends heartbeats that are due, and reports a tally of socket states after each pass. Each socket
 * is built with a reference to this manager, which exposes the shared logger, monitor, string
 * builder, timer and counters. Dispose cancels the loop and releases the random generator and the
 * delayed-disconnect timer.
 */
namespace SocketIO.Sockets
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.Awaiting;
    using Common.DataStructures;
    using Common.Pooling;
    using Common.RateLimiter;
    using Common.Tasks;
    using Common.Timeouts;
    using Microsoft.Extensions.Logging;
    using Microsoft.R9.Extensions.Diagnostics;
    using SocketIO.Events;
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Collects socket.io sockets and encapsulates creating and destroying them.
    /// </summary>
    public sealed class SocketManager : ISocketManager, IDisposable
    {
        /// <summary>
        /// Spaces successive scans by at least the scan interval, one second by default.
        /// </summary>
        private readonly ExecutionThrottler _scanThrottler
            = new ExecutionThrottler { MinTimeBetweenRuns = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Caps inactivity kills at 150 per second by default, so a large batch of idle sockets is
        /// torn down gradually rather than at once.
        /// </summary>
        private readonly ExecutionThrottler _inactivityTimeoutThrottler = new ExecutionThrottler { MaxRatePerSecond = 150 };
        private readonly ConcurrentDictionary<string, Socket> _socketLookup = new ConcurrentDictionary<string, Socket>();
        private readonly RandomNumberGenerator _crypto = RandomNumberGenerator.Create();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Lets the count be read and reported without enumerating the dictionary; it changes
        /// through Interlocked only after a successful add or remove.
        /// </summary>
        private int _socketLookupCount;

        public enum LookupResult
        {
            FoundExisting = 0,
            CreatedNew = 1,
        }

        /// <inheritdoc />
        public ILogger Logger { get; }

        public SequentializerMonitor SeqMonitor { get; }

        public ThreadLocalStringBuilder Tlsb { get; } = new ThreadLocalStringBuilder(2048, 8192);

        /// <summary>
        /// Each entry, when it fires, calls DisconnectInternal(false) on the socket it was
        /// scheduled for.
        /// </summary>
        public MassTimer<Socket> DelayedDisconnect { get; } = new MassTimer<Socket>(s => s.DisconnectInternal(false));

        public ResponseNotifyCompletionDictionary<string, IEventArguments> EventNotifiers { get; } =
            new ResponseNotifyCompletionDictionary<string, IEventArguments>();

        public ISocketIOPerfCounters PerfCounters { get; }

        public ISocketIOEvents SocketIOEvents { get; }

        public SocketManager(
            ILoggerFactory loggerFactory,
            ISocketIOPerfCounters perfCounters,
            ISocketIOEvents socketIOEvents)
        {
            Logger = loggerFactory.CreateLogger("Socket");
            SeqMonitor = new SequentializerMonitor(loggerFactory);
            PerfCounters = Throws.IfNull(perfCounters, nameof(perfCounters));
            SocketIOEvents = Throws.IfNull(socketIOEvents, nameof(socketIOEvents));

            // The scan loop is not awaited; it runs until Dispose cancels the token.
            TickTock(_cancellationTokenSource.Token).ContinueAsynchronously(Logger, ".ctor");
        }

        /// <inheritdoc />
        public int MaxInactivityTimeoutDisconnectRatePerSecond
        {
            get => (int)_inactivityTimeoutThrottler.MaxRatePerSecond;
            set => _inactivityTimeoutThrottler.MaxRatePerSecond = value;
        }

        /// <inheritdoc />
        public TimeSpan InactivityScanInterval
        {
            get => _scanThrottler.MinTimeBetweenRuns;
            set => _scanThrottler.MinTimeBetweenRuns = value;
        }

        /// <inheritdoc />
        public int LookupCount => _socketLookupCount;

        /// <summary>
        /// Cryptographically generates a unique socket ID.
        /// The ID is crafted from a random portion from a cryptographic generator
        /// and a portion taken from a new GUID.
        /// </summary>
        /// <returns>New cryptographically unique socket id.</returns>
        public string GenerateId()
        {
            // Combines eight random nonzero bytes with the first eight bytes of a new GUID, each
            // read as a UInt64 in machine byte order.
            var guidBytes = Guid.NewGuid().ToByteArray();
            var cryptoBytes = new byte[8];

            _crypto.GetNonZeroBytes(cryptoBytes);

            var crypto = BitConverter.ToUInt64(cryptoBytes, 0);
            var time = BitConverter.ToUInt64(guidBytes, 0);

            // "x8" pads to at least eight hex digits but prints up to sixteen, so 0x1A2B becomes
            // "00001a2b"; the ID is two such hex groups joined by a hyphen.
            return string.Format("{0}-{1}", crypto.ToString("x8"), time.ToString("x8"));
        }

        public Socket NewInstance()
        {

            Socket ret;

            // On an ID collision a new socket is generated until TryAdd succeeds, so the returned
            // socket is always registered under its SecretId.
            do
            {
                ret = new Socket(GenerateId(), this);
            }
            while (!_socketLookup.TryAdd(ret.SecretId, ret));

            // The value passed to the perf counter is reread after the increment and may already
            // include other threads' changes.
            Interlocked.Increment(ref _socketLookupCount);
            PerfCounters.SocketIOLookupCount(_socketLookupCount);
            return ret;
        }

        /// <inheritdoc />
        public LookupResult TryGetOrCreate(
            string socketID,
            out Socket socket,
            ISocketIOPerfCounters perfCounters)
        {
            Throws.IfNull(socketID, nameof(socketID));

            // A candidate is always built; GetOrAdd keeps any instance already stored, and on a
            // hit the candidate is not registered.
            socket = new Socket(socketID, this);
            var inSocket = _socketLookup.GetOrAdd(socket.SecretId, socket);
            // The reference comparison tells whether this call's candidate won the insert.
            if (socket != inSocket)
            {
                socket = inSocket;
                return LookupResult.FoundExisting;
            }

            Interlocked.Increment(ref _socketLookupCount);
            // Reports to the counters passed in, not to the manager's PerfCounters.
            perfCounters.SocketIOLookupCount(_socketLookupCount);
            return LookupResult.CreatedNew;
        }

        /// <inheritdoc />
        public ISocket GetInstance(string socketId)
        {
            Socket socket;

            if (!_socketLookup.TryGetValue(socketId, out socket))
            {
                return null;
            }

            return socket;
        }

        /// <summary>
        /// Scans sockets, time to time and reports the scan results.
        /// </summary>
        private async Task TickTock(CancellationToken token)
        {
            // Yields so the constructor returns before the first scan runs.
            await Task.Yield();

            var scanDuration = new Stopwatch();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    scanDuration.Restart();

                    // Compile stats
                    var socketTally = new Dictionary<SocketState, int>();
                    foreach (var kvp in _socketLookup)
                    {
                        Socket socket = kvp.Value;

                        // Time out with badly behaved clients
                        if (socket.ShouldKillInactive)
                        {
                            // The wait may take time to honour the kill rate, so the flag is
                            // rechecked in case the socket became active meanwhile; a false result
                            // from DelayNext skips the kill.
                            if (await _inactivityTimeoutThrottler.DelayNext(token).ConfigureAwait(false) && socket.ShouldKillInactive)
                            {
                                socket.Kill();
                            }
                        }

                        // Check if the socket is expecting a heartbeat
                        else if (socket.HeartbeatAfter != Timeout.InfiniteTimeSpan &&
                                 socket.HeartbeatStopwatch.Elapsed >= socket.HeartbeatAfter)
                        {
                            socket.SendHeartbeat();
                        }

                        // Every socket is counted, reading its state after any kill or heartbeat
                        // above.
                        socketTally.IncrementTally(socket.State);
                    }

                    SocketIOEvents.SendScanCompleted(scanDuration.Elapsed, socketTally);
                }
                catch (Exception e)
                {
                    Logger.LogError("Socket.TickTock() exception. \r\nEx: {e}", e);
                }

                // Sits outside the try, so the gap between scans also applies after a failed scan.
                await _scanThrottler.DelayNext(token).ConfigureAwait(false);
            }

            Logger.LogInformation("TickTock is gracefully exiting");
        }

        /// <inheritdoc />
        public bool RemoveSocket(string id)
        {
            Socket socket;
            // Only the call that actually removes the entry decrements the count and disposes the
            // socket, so removing the same ID twice disposes it once.
            if (_socketLookup.TryRemove(id, out socket))
            {
                Interlocked.Decrement(ref _socketLookupCount);
                PerfCounters.SocketIOLookupCount(_socketLookupCount);
                socket.Dispose();
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            // A repeated call returns here because the token is already cancelled.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
            _crypto.Dispose();
            _cancellationTokenSource.Dispose();
            DelayedDisconnect.Dispose();
        }
    }
}
