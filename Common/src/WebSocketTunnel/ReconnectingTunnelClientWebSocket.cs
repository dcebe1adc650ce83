/*
 * Keeps one tunnel to a target over a client WebSocket that can be replaced, and publishes that
 * socket as a task so send and receive calls await whichever connection is current.
 * FirstConnectAsync has to run first, because until then the stored task is already canceled and
 * any send or receive closes the tunnel. When a send or receive fails, TryReConnectAsync publishes
 * a new pending task while holding a semaphore it never waits for, closes the failed socket in the
 * background, and retries connecting until ClosedCT or a reconnect timeout cancels. Callers that
 * fail at the same time await that task instead of starting their own reconnect. CloseAsync acts
 * once: it cancels ClosedCT, tears down the current socket and leaves a canceled task, so later
 * calls fail fast.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Common.Awaiting;
using Common.DataStructures;
using Common.Tasks;
using Common.TestableHumbleProxies;
using Common.Timeouts;
using Common.Util;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Time;

namespace Common.WebSocketTunnel
{
    public sealed class ReconnectingTunnelClientWebSocket
    {
        /// <summary>
        /// Static, so every tunnel instance shares it. It schedules cancellation of the reconnect
        /// and close-handshake token sources instead of each source keeping its own timer.
        /// </summary>
        private static readonly CancellationMassTimer _cancellationMassTimer = new CancellationMassTimer();

        private readonly TimeSpan                              _wsReconnectTimeout = TimeSpan.FromSeconds(4);
        private readonly TunnelTarget                          _target;
        private readonly Guid                                  _guid;
        private readonly ILogger                              _logger;
        private readonly CancellationTokenSource              _tunnelClosedCTS    = new CancellationTokenSource();
        /// <summary>
        /// Count of one. Callers take it with a zero wait, so only one (re)connect runs at a time
        /// and other callers never queue behind it.
        /// </summary>
        private readonly SemaphoreSlim                        _reconnectingSemaphore = new SemaphoreSlim(1, 1);
        private readonly Func<IClientWebSocket>               _clientWebSocketFactory;
        /// <summary>
        /// Set from 0 to 1 only by the first CloseAsync, through CompareExchange. IsClosed reads
        /// it.
        /// </summary>
        private          int                                  _cancelled;
        /// <summary>
        /// The current or in-progress connection. It is read with Volatile.Read and swapped with
        /// Interlocked.Exchange. A canceled task means there is no usable connection.
        /// </summary>
        private          Task<IClientWebSocket>       _connectedWebSocket;

        public bool              IsClosed     => _cancelled == 1;
        public CancellationToken ClosedCT     { get; }
        public Guid              Guid         => _guid;
        public ILogger           Logger       => _logger;
        public TunnelTarget      Target       => _target;

        internal ReconnectingTunnelClientWebSocket(TunnelTarget target, Func<IClientWebSocket> clientWebSocketFactory, Guid guid, ILogger logger)
        {
            _target = target;
            _clientWebSocketFactory = clientWebSocketFactory;
            _guid = guid;
            _logger = logger;
            ClosedCT = _tunnelClosedCTS.Token;
            // Starting canceled means any send or receive before FirstConnectAsync takes the
            // canceled branch and closes the tunnel.
            _connectedWebSocket = Task.FromCanceled<IClientWebSocket>(new CancellationToken(true));
        }

        /// <summary>
        /// Null means no message. If the connection task was canceled or a Close frame arrived, the
        /// tunnel is closed. If the receive threw, the tunnel is closed only when reconnecting
        /// fails.
        /// </summary>
        internal async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer)
        {
            IClientWebSocket ws;
            try
            {
                ws = await Volatile.Read(ref _connectedWebSocket).ConfigureAwait(false);
            }
            catch (OperationCanceledException e)
            {
                _logger.LogWarning(e, "ReceiveAsync on tunnel {Id} to {TunnelTarget} failed due to getting clientwebsocket canceled", _guid, _target);
                await CloseAsync().ConfigureAwait(false);
                return null;
            }

            try
            {
                // Receiving on ClosedCT lets CloseAsync cancel a pending receive. That
                // cancellation lands in the catch below, where TryReConnectAsync returns false at
                // once because ClosedCT is set, and the second CloseAsync does nothing.
                WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, ClosedCT).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _logger.LogInformation("WebSocketMessageType.Close received on tunnel {Id} to {TunnelTarget}", _guid, _target);
                    await CloseAsync().ConfigureAwait(false);
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ReceiveAsync on tunnel {Id} to {TunnelTarget} failed due to exception", _guid, _target);
                // The failed socket is passed so the reconnect can tell whether another caller has
                // already replaced it.
                if (!await TryReConnectAsync(ws).ConfigureAwait(false))
                {
                    await CloseAsync().ConfigureAwait(false);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the frame was handed to the socket. On a connection or send
        /// failure the waiting response is failed through itemResponseNotify so it does not wait
        /// for a reply.
        /// </summary>
        internal async Task<Boolean> SendAsync(ArraySegment<byte> buffer, String deliveryId, Int32 forwarderRequestId, ResponseNotifyCompletion<TrouterResponse> itemResponseNotify, CancellationToken itemToBeSendCancellationToken)
        {
            IClientWebSocket ws;
            try
            {
                ws = await Volatile.Read(ref _connectedWebSocket).ConfigureAwait(false);
            }
            catch (OperationCanceledException e)
            {
                _logger.LogWarning(e, "SendAsync on tunnel {Id} to {TunnelTarget} failed due to getting clientwebsocket canceled", _guid, _target);
                itemResponseNotify.SetException(
                    new WebSocketException($"Could not get connected ClientWebSocket to SendAsync {_guid} to {_target}", e));

                await CloseAsync().ConfigureAwait(false);
                return false;
            }

            // The item's own token is checked only once a connection is available. When it is set,
            // the method returns false without touching itemResponseNotify, and the send itself
            // observes only ClosedCT.
            if (itemToBeSendCancellationToken.IsCancellationRequested)
            {
                return false;
            }

            try
            {
                await ws.SendAsync(buffer, WebSocketMessageType.Binary, true, ClosedCT).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SendAsync on tunnel {Id} to {TunnelTarget} failed due to exception. For request {DeliveryId}:{RequestId}.", _guid, _target, deliveryId, forwarderRequestId);
                // Cancellation and disposal are reported as a WebSocketException that wraps the
                // cause. Other exceptions are passed through unchanged.
                if (ex is OperationCanceledException || ex is ObjectDisposedException)
                {
                    itemResponseNotify.SetException(
                        new WebSocketException($"Could not SendAsync {_guid} to {_target}", ex));
                }
                else
                {
                    itemResponseNotify.SetException(ex);
                }

                if (!await TryReConnectAsync(ws).ConfigureAwait(false))
                {
                    await CloseAsync().ConfigureAwait(false);
                }

                return false;
            }
        }

        internal async Task FirstConnectAsync()
        {
            // Null means there is no old socket to compare, so a completed earlier connection is
            // never reused here. Failure closes the tunnel and throws.
            if (!await TryReConnectAsync(null).ConfigureAwait(false))
            {
                await CloseAsync().ConfigureAwait(false);
                throw new WebSocketException($"Could not connect to {_target}");
            }
        }

        /// <summary>
        /// Returns true when a usable connection has been published, whether this call made it or
        /// another caller did. Returns false when the tunnel is closing or connecting was canceled
        /// or threw.
        /// </summary>
        private async Task<Boolean> TryReConnectAsync(IClientWebSocket failedClient)
        {
            Boolean reconnecting = failedClient != null;
            if (ClosedCT.IsCancellationRequested)
            {
                _logger.LogWarning("Tunnel {Id} to {TunnelTarget} connecting canceled. Reconnecting: {Reconnecting}", _guid, _target, reconnecting);
                return false;
            }

            using (SemaphoreSlimHandle handle = await _reconnectingSemaphore.WaitAsyncGetHandle(TimeSpan.Zero, CancellationToken.None).ConfigureAwait(false))
            {
                // The semaphore is held by a caller already reconnecting. This caller awaits the
                // task that caller publishes: true if it completes, false if it is canceled.
                if (!handle.WasTaken)
                {
                    _logger.LogInformation("Tunnel {Id} to {TunnelTarget} connecting. Another (re)connect in progress. Reconnecting: {Reconnecting}", _guid, _target, reconnecting);
                    try
                    {
                        await Volatile.Read(ref _connectedWebSocket).ConfigureAwait(false);
                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }

                _logger.LogInformation("Tunnel {Id} to {TunnelTarget} connecting. Reconnecting: {Reconnecting}", _guid, _target, reconnecting);

                // create task to cache in case parralel receive/send also get an error while we are reconnecting
                TaskCompletionSource<IClientWebSocket> connectedWebSocketTaskCompletionSource = new TaskCompletionSource<IClientWebSocket>();
                // The pending task is published before any connect work, so concurrent sends,
                // receives and reconnects await it instead of using the failed socket.
                Task<IClientWebSocket> currentConnectedTask = Interlocked.Exchange(ref _connectedWebSocket, connectedWebSocketTaskCompletionSource.Task);

                // Only a task that completed successfully holds a socket to compare. A canceled or
                // faulted old task goes straight to connecting.
                if (currentConnectedTask.IsCompleted && !currentConnectedTask.IsCanceled && !currentConnectedTask.IsFaulted)
                {
                    IClientWebSocket oldWs = await currentConnectedTask.ConfigureAwait(false);
                    // For example, a receive and a send both fail on socket A. The first caller
                    // installs B. The second caller later takes the semaphore, finds B instead of
                    // A, and republishes B without touching it.
                    if (oldWs != failedClient)
                    {
                        // some other thread succeeded in reconnecting. So reuse that connection.
                        _logger.LogInformation("Tunnel {Id} to {TunnelTarget} already reconnected", _guid, _target);

                        connectedWebSocketTaskCompletionSource.TrySetResult(oldWs);
                        return true;
                    }

                    // The failed socket is closed without awaiting, so the new connection is not
                    // held up by the old socket's close handshake, which can take up to four
                    // seconds.
                    CleanupOldWSConnectionAsync(oldWs).ContinueAsynchronously(_logger, "TryReConnectAsync");
                }

                using (CancellationTokenSource reconnectTimeoutCTS = new CancellationTokenSource())
                {
                    // The id is kept so the scheduled cancellation can be removed on success or on
                    // exit.
                    long timerId       = _cancellationMassTimer.Schedule(reconnectTimeoutCTS, _wsReconnectTimeout);
                    // Connection attempts stop when the tunnel closes or the reconnect timeout
                    // fires, whichever comes first.
                    using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ClosedCT, reconnectTimeoutCTS.Token))
                    {
                        while (true)
                        {
                            try
                            {
                                // This check ends the loop. Failed connects return null instead of
                                // throwing, so without it the loop would retry with no limit and
                                // no delay.
                                linkedCts.Token.ThrowIfCancellationRequested();
                                IClientWebSocket ws = await ConnectNewClientWebSocketAsync(linkedCts.Token).ConfigureAwait(false);
                                if (ws == null)
                                {
                                    continue;
                                }

                                _cancellationMassTimer.Cancel(timerId);
    
                                // SetResult completes the task every waiter is awaiting, so they
                                // all continue with this new socket.
                                connectedWebSocketTaskCompletionSource.SetResult(ws);
                                return true;
                            }
                            catch (OperationCanceledException)
                            {
                                _logger.LogWarning("Tunnel {Id} to {TunnelTarget} connecting canceled", _guid, _target);
                                break;
                            }
                            catch (Exception exception)
                            {
                                _logger.LogError(exception, "Tunnel {Id} to {TunnelTarget} connecting threw an unexpected exception", _guid, _target);
                                break;
                            }
                        }
                    }

                    _cancellationMassTimer.Cancel(timerId);
                    // Waiters get OperationCanceledException and return false. The published task
                    // stays canceled, so later sends and receives take their canceled branch.
                    connectedWebSocketTaskCompletionSource.TrySetCanceled();
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a fresh socket for each attempt, with the target's client certificates (only when
        /// there are any), its headers and the tunnel id header. Returns null if ConnectAsync
        /// throws.
        /// </summary>
        private async Task<IClientWebSocket> ConnectNewClientWebSocketAsync(CancellationToken cancellationToken)
        {
            PerfStopwatch sw = PerfStopwatch.StartNew();
            IClientWebSocket ws = _clientWebSocketFactory();
            if (_target.ClientCertificates.Count > 0)
            {
                ws.Options.ClientCertificates = _target.ClientCertificates;
            }

            foreach (String header in _target.Headers)
            {
                ws.Options.SetRequestHeader(header, _target.Headers[header]);
            }

            ws.Options.SetRequestHeader("WebSocket-Tunnel-ID", _guid.ToString());

            String scheme = _target.Scheme == "https" ? "wss" : "ws";
            Uri uri = new Uri($"{scheme}://{_target.Host}:{_target.Port}{TunnelTarget.Path}");

            _logger.LogInformation("Creating tunnel {Id} to {TunnelTarget}", _guid, _target);
            try
            {
                await ws.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A connect failure is reported through a tunnel event and turned into null, which
                // the reconnect loop treats as "try again".
                _logger.LogWarning(e, "Tunnel {Id} {TunnelTarget} could not be established.", _guid, _target);
                WebSocketTunnelEvents.OnClientTunnelConnectError(_target);
                return null;
            }

            TimeSpan connectDuration = sw.Elapsed;
            _logger.LogInformation("Tunnel {Id} {TunnelTarget} established in {sw} ms.", _guid, _target, connectDuration.TotalMilliseconds);
            WebSocketTunnelEvents.OnClientTunnelConnected(connectDuration, _target);

            return ws;
        }

        /// <summary>
        /// Logs the socket's final state, attempts a normal close bounded by a four-second
        /// cancellation, aborts if the close throws, and then disposes the socket and raises the
        /// disconnected event.
        /// </summary>
        private async Task CleanupOldWSConnectionAsync(IClientWebSocket oldWs)
        {
            // CancellationTokenSource capture can be detrimental for performance. But the number of cancellations is quite low
            if (oldWs == null)
            {
                return;
            }

            // Yielding makes the rest run asynchronously, so the fire-and-forget call from
            // TryReConnectAsync returns at once.
            await Task.Yield();
            _logger.LogInformation("Tunnel {Id} to {TunnelTarget} torn down with state {State} and close status {CloseStatus} {CloseStatusDescription}", _guid, _target, oldWs.State, oldWs.CloseStatus, oldWs.CloseStatusDescription);

            // Starts at 0 so the finally block can call Cancel even if Schedule was never reached.
            long timerId = 0;
            try
            {
                using (CancellationTokenSource sendCloseCts = new CancellationTokenSource())
                {
                    timerId = _cancellationMassTimer.Schedule(sendCloseCts, TimeSpan.FromSeconds(4));
                    await oldWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed", sendCloseCts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception cex)
            {
                oldWs.Abort();
                _logger.LogWarning(cex, "Tunnel {Id} to {TunnelTarget} could not be closed", _guid, _target);
            }
            finally
            {
                _cancellationMassTimer.Cancel(timerId);
            }

            oldWs.Dispose();

            _logger.LogInformation("Tunnel {Id} to {TunnelTarget} disconnected.", _guid, _target);
            WebSocketTunnelEvents.OnClientTunnelDisconnected(_target);
        }

        /// <summary>
        /// CompareExchange makes only the first call do anything. Later calls, including the ones
        /// made by failing sends and receives after a close, return at once.
        /// </summary>
        public async Task CloseAsync([CallerMemberName] String caller = null)
        {
            if (Interlocked.CompareExchange(ref _cancelled, 1, 0) == 0)
            {
                _logger.LogInformation("Shutting down tunnel {Id} to {TunnelTarget}; Caller:{Caller}", _guid, _target, caller);
                // ClosedCT is canceled before the socket is read. Pending sends, receives and any
                // reconnect loop then stop, and awaiting a pending connection task ends with a
                // cancellation, which is ignored below.
                _tunnelClosedCTS.Cancel();

                try
                {
                    IClientWebSocket oldWs = await Volatile.Read(ref _connectedWebSocket).ConfigureAwait(false);
                    await CleanupOldWSConnectionAsync(oldWs).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Unexpected error while closing a tunnel {Id} to {TunnelTarget}", _guid, _target);
                }

                _tunnelClosedCTS.Dispose();
                // The canceled task makes every later send or receive fail immediately and call
                // the already-finished CloseAsync.
                _connectedWebSocket = Task.FromCanceled<IClientWebSocket>(new CancellationToken(true));
            }
        }
    }
}
