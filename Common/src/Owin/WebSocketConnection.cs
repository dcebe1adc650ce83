using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Common.Pooling;
using Common.Tasks;
using Common.Timeouts;
using Common.Tracking;
using Microsoft.Extensions.Logging;

namespace Common.Owin
{
    using Microsoft.Owin;
    using System.Net;
    using SocketTask = System.Threading.Tasks.Task<Tuple<int, bool, int>>;

    public class WebSocketConnection
    {
        // buffer for reading incoming data
        private const int _receiveBufferSize = 256;
        private static readonly BufferSlab<byte> _readerSlab = new BufferSlab<byte>(_receiveBufferSize, 8192);
        
        // _acceptMassTimer prevents abandoned websockets if for some reason the AppFunc isn't called
        private const int AcceptTimeoutMs = 4000;
        private static readonly MassTimer<WebSocketConnection> _acceptMassTimer = new MassTimer<WebSocketConnection>(wsc => wsc.AcceptTimeout());
        
        // _cancellationMassTimer cancels ReceiveAsync if it hangs and the websocket gets stuck on recv
        private static readonly CancellationMassTimer _cancellationMassTimer = new CancellationMassTimer();
        
        // _scrubMassTimer scrubs the websocket buffer so that information becomes eligible for GC collection
        private static readonly MassTimer<WebSocketScrubber> _scrubMassTimer = new MassTimer<WebSocketScrubber>(scrubber => scrubber.Scrub(), TimeSpan.FromSeconds(1));        

        // _buffer where we receive websocket data (from instance when actually connected)
        private const int _bufferSize = 768;
        private static readonly BufferSlab<byte> _websocketBufferSlab = new BufferSlab<byte>(_bufferSize, 1048576);
        
        // _disconnectMassTimer disconnects the websocket after some amount of inactivity
        // Only used when InactivityTimeout is set
        private static readonly MassTimer<WebSocketConnection> _disconnectMassTimer = new MassTimer<WebSocketConnection>(wsc => wsc.Disconnect(WebSocketCloseStatus.NormalClosure), TimeSpan.FromSeconds(1));

        [SuppressMessage("Design", "RS0030:Do not used banned APIs", Justification = "This file defines replacement APIs")]
        private readonly ILoggerFactory _loggerFactory;
        [SuppressMessage("Design", "RS0030:Do not used banned APIs", Justification = "This file defines replacement APIs")]
        private readonly ILogger _logger;

        private IOwinContext _context;
        private readonly IWebSocketSweeper _webSocketSweeper;
        private IDictionary<string, object> _websocketEnv;
        private Func<ArraySegment<byte>, int, bool, CancellationToken, Task> _sendAsync;
        private Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>> _receiveAsync;
        private Func<int, string, CancellationToken, Task> _closeAsync;

        // When we disconnect we want to cancel all current I/O with the websocket.  On .NET 45 the CloseAsync function
        // doesn't cancel properly, so we do it ourselves.  There is some uncertainty how long it takes for
        // WebSocket.Abort to take effect since it's just checking WebSocket.State which has to be updated by a native
        // call to the websocket dll.  So we can't do annoying things like wait for that to clear to clean up our 
        // resources, instead we kill our I/O to make recv throw so reading loop can be cleaned up.
        private readonly CancellationTokenSource _cancelTokenSource;

        private long _acceptTimerId = -1;

        // _disconnectTimerId is used for resetting inactivity timeout property, only matter if InactivityTimeout is used
        private long _disconnectTimerId = -1;

        private ArraySegment<byte> _websocketBlock;

        private readonly SemaphoreSlim _sendSemaphore; // Only allow one send at once

        public static event Action OnLikelyDisconnectDeadlock;

        // Returns an IEnumerable of key-value pairs where the key is a human-readable string identifying the specific
        // pool and the value is the high water mark since the last call to this method.  Thus, this method may only be
        // called by one thread at a time though it is thread-safe for callers to call this while the websocket code
        // concurrently processes messages.
        public static IEnumerable<(string, int)> GetAndClearSlabBufferHighWatermarks()
        {
            yield return ("wsc.reader", _readerSlab.GetAndClearHighWatermark());
            yield return ("wsc.buffer", _websocketBufferSlab.GetAndClearHighWatermark());
        }


        public WebSocketConnection(ILoggerFactory loggerFactory, IOwinContext context, IWebSocketSweeper webSocketSweeper)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger("WebSocketConnection");
            this._context = context;
            _webSocketSweeper = webSocketSweeper;
            _cancelTokenSource = new CancellationTokenSource();
            MemoryScrub = true;
            BufferPooling = true;
            KeepAliveInterval = WebSocket.DefaultKeepAliveInterval;
            TransmitTimeout = TimeSpan.Zero;
            InactivityTimeout = Timeout.InfiniteTimeSpan;
            TimeToLive = Timeout.InfiniteTimeSpan;
            _websocketBlock = default(ArraySegment<byte>);
            _sendSemaphore = new SemaphoreSlim(1, 1);
            _acceptTimerId = -1;
            _disconnectTimerId = -1;
            _closeReason = (int)WebSocketCloseReason.Unknown;
            _closing = false;
            MessageSizeLimitInBytes = -1;
        }

        public WebSocketCloseReason CloseReason
        {
            get { return (WebSocketCloseReason)_closeReason; }
            // Only the first reason set after construction sticks: the compare-exchange writes
            // only while the value is still Unknown, so a later ClosedLocally from Disconnect
            // never overwrites ErrorReceiving, ErrorSending, ClosedRemotely or
            // ExceededMessageSizeLimit recorded earlier.
            private set { Interlocked.CompareExchange(ref _closeReason, (int)value, (int)WebSocketCloseReason.Unknown); }
        }

        public bool MemoryScrub { get; set; }
        public bool BufferPooling { get; set; }
        public TimeSpan KeepAliveInterval { get; set; }
        public TimeSpan TransmitTimeout { get; set; }
        public TimeSpan InactivityTimeout { get; set; }
        public TimeSpan TimeToLive { get; set; }
        public int MessageSizeLimitInBytes { get; set; }
        private int _closeReason;
        private bool _closing;
        internal static TimeSpan DetectDisconnectDeadlockAfter = TimeSpan.FromMinutes(1.5);

        public void Connect()
        {
            var upgradeHeader = _context.Request.Headers["Upgrade"];
            if (upgradeHeader == null || upgradeHeader.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new Exception(String.Format("Bad header Upgrade={0}", upgradeHeader ?? "(null)"));
            }

            var connectionHeader = _context.Request.Headers["Connection"];
            if (connectionHeader == null || connectionHeader.IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new Exception(String.Format("Bad header Connection={0}", connectionHeader ?? "(null)"));
            }

            var versionStr = _context.Request.Headers["Sec-WebSocket-Version"];
            // A version under 13, a missing value, or a non-numeric value is rejected. The header
            // checks use substring matching, so a list such as "keep-alive, Upgrade" passes.
            if (versionStr == null || !int.TryParse(versionStr, out var version) || version < 13)
            {
                throw new Exception("Bad header Sec-WebSocket-Version=" + (versionStr ?? "(null)"));
            }

            var wsAccept = _context.Get<Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>>("websocket.Accept");
            if (wsAccept == null)
            {
                throw new Exception("Not a websocket request");
            }

            var options = new Dictionary<string, object>();
            // This is the OWIN receive size of 256 bytes. It matches the _readerSlab block size,
            // so one pooled block takes one receive.
            options.Add("websocket.ReceiveBufferSize", _receiveBufferSize);
            if (BufferPooling)
            {
                _websocketBlock = _websocketBufferSlab.TakeBuffer();
                options.Add("websocket.Buffer", _websocketBlock);
            }
            options.Add("websocket.KeepAliveInterval", KeepAliveInterval);

            // CleanWebSocketAccept takes over owin.CallCancelled making it useless to us, this sets a property to allow 
            // websocket code to check if response is canceled.
            _context.Environment["owin.CallCancelled"] = CancellationToken.None;

            // start the mammoth 4 second timer.
            // AppFunc must be invoked to accepted the websocket, or websocket can hang in a close_wait state which
            // won't be disposed by a timeout, causing a memory leak.
            _acceptTimerId = _acceptMassTimer.Schedule(this, AcceptTimeoutMs);
            // The accept timer must be scheduled before this call, because the callback may run at
            // once and exchange _acceptTimerId.
            wsAccept(options, OwinWebSocketAccepted);
        }

        void AcceptTimeout()
        {
            // make sure AppFunc didn't run and cancel the mammoth timer
            long acceptTimerId = Interlocked.Exchange(ref _acceptTimerId, -1);
            if (acceptTimerId >= 0)
            {
                string contextDebugString = _context.Request.ToDebugString();
                _logger.LogInformation("Websocket accept did not complete in allotted time. {contextDebugString}", contextDebugString);
                _context = null;

                // Free any resources that were allocated for the connection if AccepTimeout was executed (otherwise Connected callback will take care)
                if (!_websocketBlock.Equals(default(ArraySegment<byte>)))
                {
                    _websocketBufferSlab.ReturnBuffer(_websocketBlock);
                    _websocketBlock = default(ArraySegment<byte>);
                }

                // don't bother with resending to OWIN since OWIN bypasses the WebSocket entirely AppFunc is invoked.
                try
                {
                    OnConnectTimedOut?.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("WSC.AcceptTimeout exception when calling OnConnectTimedOut: {e}", ex);
                }
            }
        }

        async Task OwinWebSocketAccepted(IDictionary<string, object> websocketEnv)
        {
            try
            {
                await Connected(websocketEnv).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in OwinWebSocketAccepted");
                throw;
            }
        }

        async Task Connected(IDictionary<string, object> websocketEnv)
        {
            // websocketEnv parameter is what's in the websocket.* callbacks.
            _websocketEnv = websocketEnv;
            _sendAsync = (Func<ArraySegment<byte>, int, bool, CancellationToken, Task>)websocketEnv["websocket.SendAsync"];
            _receiveAsync = (Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>>)websocketEnv["websocket.ReceiveAsync"];
            _closeAsync = (Func<int, string, CancellationToken, Task>)websocketEnv["websocket.CloseAsync"];

            WebSocketContext webSocketContext = (WebSocketContext)websocketEnv[typeof(WebSocketContext).FullName];
            WebSocket webSocket = webSocketContext.WebSocket;
            var hlc = _context?.Get<HttpListenerContext>(typeof(HttpListenerContext).FullName);

            Websocket = webSocket;

            // _context is disposed by the owin framework post function call, we should not access this instance again.
            // Cancel the mammoth timer as we have now accepted the websocket; abort if timer already fired.
            long acceptTimerId = Interlocked.Exchange(ref _acceptTimerId, -1);
            // The accept timer already fired and returned the pooled buffer, so this socket is
            // only swept. None of the scrub, TTL or inactivity timers are started.
            if (acceptTimerId < 0)
            {
                _logger.LogWarning("WSC.Connected websocket accept took longer than allotted time. Forcefully aborting websocket");
                _webSocketSweeper.Sweep(webSocket);
                _context = null;
                Websocket = null;
                return;
            }
            else
            {
                _acceptMassTimer.Cancel(acceptTimerId);
            }

            // start background task for scrubbing websocket memory
            long scrubTimerId = -1;
            if (MemoryScrub)
            {
                var scrubber = new WebSocketScrubber(_loggerFactory, _context, webSocketContext);
                scrubTimerId = _scrubMassTimer.Schedule(scrubber, AcceptTimeoutMs);
            }

            // Start the TTL timer (if not InfiniteTimeSpan): forcefully disconnect after the TTL expires
            long ttlTimerId = -1;
            if (TimeToLive != Timeout.InfiniteTimeSpan)
            {
                ttlTimerId = _disconnectMassTimer.Schedule(this, TimeToLive);
            }

            ResetInactivityTimer();

            // The context should not be used after the callback has returned
            _context = null;

            try
            {
                OnConnected?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WSC.Connected exception when calling OnConnected callback. Ex: {e}", ex);
            }

            // process messages until client disconnects
            try
            {
                await Listen().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("WSC.Connected exception while listening. Ex: {e} Inner Ex: {InnerException}", ex, ex.InnerException);
                CloseReason = WebSocketCloseReason.ErrorReceiving;
            }

            // cancel the periodic background work for memory zeroing.
            _scrubMassTimer.Cancel(scrubTimerId);
            _disconnectMassTimer.Cancel(ttlTimerId);
            // This is the most recent inactivity or close-grace timer. ResetDisconnectTimer swaps
            // the id in, so only the latest one can still be pending.
            _disconnectMassTimer.Cancel(_disconnectTimerId);

            Disconnected();
            
            // Cancellation means Disconnect went down the abort branch. Under HttpListener, the only
            // server that offers its context, the HTTP connection is then aborted and this method
            // blocks until the client drops it; other servers abort the socket when the accept
            // callback returns.
            if (_cancelTokenSource.IsCancellationRequested && hlc != null)
            {
                hlc.Abort();
                hlc.WaitForDisconnect();
            }

            // Release the receive buffer for re-use
            {
                // The pooled block is returned only after Listen has exited and I/O is aborted, so
                // the native websocket no longer writes into it.
                if (!_websocketBlock.Equals(default(ArraySegment<byte>)))
                {
                    _websocketBufferSlab.ReturnBuffer(_websocketBlock);
                    _websocketBlock = default(ArraySegment<byte>);
                }
            }

            Websocket = null;
            // The Websocket property is cleared before sweeping, so Send, and Disconnect's
            // open-state check, stop treating the connection as live.
            _webSocketSweeper.Sweep(webSocket);
        }

        public WebSocket Websocket { get; private set; }
        
        async Task Listen()
        {
            // Every receive starts in this 32-byte array. Messages that complete within one
            // receive never touch the pool. Larger ones switch to a 256-byte slab block for the
            // rest of the message.
            var tinyBuffer = new byte[32];
            var seg = new ArraySegment<byte>(tinyBuffer);

            SlabOutputStream stream = new SlabOutputStream(CancellationToken.None);

            try
            {
                for (;;)
                {
                    TimingDetails timing = null;

                    Tuple<int, bool, int> received;
                    try
                    {
                        received = await _receiveAsync(seg, _cancelTokenSource.Token).ConfigureAwait(false);
                        timing = new TimingDetails(null);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogDebug("ReceiveAsync() canceled - OperationCanceledException");
                        // When a cancel request on the websocket is made, Abort is called internally.  However that means if we throw
                        // a different exception here it will lose the cancel state of the socket and Loadbalancers will drop the
                        // connection with ABORT_CONN rather than normal close.  Just return here.
                        await Task.Yield();
                        // Returning, rather than throwing, keeps the socket's cancel state.
                        // CloseReason stays as already set, or is later set by Disconnect.
                        return;
                    }
                    catch (WebSocketException ex)
                    {
                        if (_cancelTokenSource.IsCancellationRequested)
                        {
                            _logger.LogDebug("ReceiveAsync() canceled - WebSocketException: WebSocketErrorCode={WebSocketErrorCode}, NativeErrorCode={NativeErrorCode}, \"{Message}\"", ex.WebSocketErrorCode, ex.NativeErrorCode, ex.Message);
                        }
                        else
                        {
                            _logger.LogWarning(ex, "ReceiveAsync() threw WebSocketException: WebSocketErrorCode={WebSocketErrorCode}, NativeErrorCode={NativeErrorCode}, \"{Message}\"", ex.WebSocketErrorCode, ex.NativeErrorCode, ex.Message);
                        }
                        CloseReason = WebSocketCloseReason.ErrorReceiving;
                        return;
                    }

                    object clientCloseStatus = null;
                    _websocketEnv.TryGetValue("websocket.ClientCloseStatus", out clientCloseStatus);
                    // A close frame with status 0 is treated as no close, so the loop carries on.
                    if (clientCloseStatus != null && (clientCloseStatus as int?) != 0)
                    {
                        object clientCloseDescription;
                        _websocketEnv.TryGetValue("websocket.ClientCloseDescription", out clientCloseDescription);
                        _logger.LogDebug("Received websocket close packet from client: {status} {desc}", clientCloseStatus, clientCloseDescription);
                        // Close the session, the Receive() has ended because we received a close status check:
                        // https://tools.ietf.org/html/rfc6455#section-5.5.1
                        CloseReason = WebSocketCloseReason.ClosedRemotely;
                        Disconnect(WebSocketCloseStatus.NormalClosure);
                        return;
                    }

                    // The message is passed on only when it both used the tiny buffer and
                    // completed in one receive. Otherwise its first chunk goes into the stream
                    // like every later chunk.
                    if (seg.Array == tinyBuffer && received.Item2)
                    {
                        // the whole message fit in the tiny buffer, hand it over directly
                        Received(new ArraySegment<byte>(tinyBuffer, 0, received.Item3), (WebsocketDataType)received.Item1, timing);
                    }
                    else
                    {
                        // we have more data than fit in these memory segments, need to build a stream of memory
                        if (received.Item3 > 0)
                        {
                            // A limit of -1 disables the check. With a limit of 1000, a stream
                            // holding 900 bytes plus a 200-byte chunk gives 1100, so the
                            // connection closes with MessageTooBig before the chunk is written.
                            if (MessageSizeLimitInBytes > -1 && stream.Length + received.Item3 > MessageSizeLimitInBytes)
                            {
                                _logger.LogWarning("Websocket message size exceeded the limit. Disconnecting.");
                                CloseReason = WebSocketCloseReason.ExceededMessageSizeLimit;
                                Disconnect(WebSocketCloseStatus.MessageTooBig);
                                return;
                            }
                            await stream.WriteAsync(seg.Array, seg.Offset, received.Item3).ConfigureAwait(false);
                        }

                        // have we finished receiving all this data?
                        if (received.Item2)
                        {
                            // finished reading helper buffer, return to pool
                            if (seg.Array != tinyBuffer)
                            {
                                _readerSlab.ReturnBuffer(seg);
                            }
                            
                            // set it back to the tiny buffer to trigger buffer pool operations
                            seg = new ArraySegment<byte>(tinyBuffer);

                            // hand the assembled message to the Received handler, the bytes are released afterwards
                            using (var msgBytes = stream.DetachBuffer())
                            {
                                // The segment is valid only during this call. The detached buffer
                                // is disposed right after, so OnDataReceived must copy any bytes
                                // it keeps.
                                Received(msgBytes.ArraySegment, (WebsocketDataType)received.Item1, timing);
                            }
                            
                            stream.Dispose();
                            // A fresh stream is made for each message, so the size limit counts
                            // from zero again.
                            stream = new SlabOutputStream(CancellationToken.None);
                        }
                        else
                        {
                            // just to trigger "toss the tiny buffer" operations
                            if (seg.Array == tinyBuffer)
                            {
                                // Later chunks of the same message are received into the pooled
                                // block. That block goes back to the pool when the message ends or
                                // the loop exits.
                                seg = _readerSlab.TakeBuffer();
                            }
                        }
                    }
                }
            }
            finally
            {
                // When the loop exits mid-message, the pooled reader block is still held and is
                // returned here.
                if (seg.Array != tinyBuffer)
                {
                    _readerSlab.ReturnBuffer(seg);
                }
                
                stream.Dispose();
            }
        }

        public void Disconnect()
        {
            Disconnect(WebSocketCloseStatus.NormalClosure);
        }

        public void Disconnect(WebSocketCloseStatus closeStatus)
        {
            // This is set before the state check so a close started by this side is reported as
            // ClosedLocally, unless an earlier step already recorded a more specific reason.
            CloseReason = WebSocketCloseReason.ClosedLocally;
            // The first call on an open socket starts a graceful close and arms a 10 second timer.
            // Any later call, or a call on a socket that is no longer open, takes the else branch,
            // which cancels all I/O so the receive loop exits.
            if (!_closing && Websocket != null && (Websocket.State == WebSocketState.Open || Websocket.State == WebSocketState.CloseReceived))
            {
                _closing = true;
                // This replaces any inactivity timer with a 10 second one. If the close handshake
                // has not finished by then, the timer calls Disconnect again, and the second call
                // goes to the cancellation branch.
                ResetDisconnectTimer(TimeSpan.FromSeconds(10));

                // tell what owin websocket library to close the connection.  Closes for both good and bad send/recv.  
                // Do not wait forever for the close in an attempt to keep us from hanging while waiting for a close
                // that will never come because of user abandonment.  A timeout will (should) terminate Connected(),
                // actually for now I'm pretty sure it will. :/   _cancelTokenSource will trigger (or has triggered)
                // the abort in Connected() that will terminate the websocket connection.
                var closeTask = Task.Run(async () =>
                    {
                        try
                        {
                            await _closeAsync((int)closeStatus, string.Empty, _cancelTokenSource.Token).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // pass
                        }
                        
                        if(_cancelTokenSource.IsCancellationRequested)
                        { 
                            _logger.LogWarning("WSC.CloseAsync timed out closing websocket");
                        }
                    }
                );
            }
            else
            {
                // The send semaphore is taken before cancelling, so cancellation waits for an
                // in-flight send to finish or time out, for at most DetectDisconnectDeadlockAfter.
                // Pending Send calls waiting on the semaphore are released by the cancelled token.
                _sendSemaphore.WaitAsync(DetectDisconnectDeadlockAfter).ContinueWith(async (waitTask) =>
                {
                    try
                    {
                        // Drain any queued Send()'s
                        using (var deadlockDetectorCts = new CancellationTokenSource()) 
                        {
                            var cancelTimeout = DetectDisconnectDeadlockAfter;
                            // If the semaphore wait and cancel take longer than
                            // DetectDisconnectDeadlockAfter (1.5 minutes by default), the delay
                            // completes without being cancelled, and the deadlock is logged and
                            // raised to subscribers.
                            var delayTask = Task.Delay(cancelTimeout, deadlockDetectorCts.Token).ContinueWith((delayTask) =>
                            {
                                if (!delayTask.IsCanceled)
                                {
                                    _logger.LogError("WSC.Disconnect still pending after {TotalSeconds} seconds, likely deadlock!", cancelTimeout.TotalSeconds);
                                    OnLikelyDisconnectDeadlock?.Invoke();
                                }
                            }, TaskContinuationOptions.ExecuteSynchronously);
                            _cancelTokenSource.Cancel();
                            // Cancelling the detector right after Cancel() returns makes delayTask
                            // finish as canceled, so the deadlock report fires only if Cancel()
                            // itself blocks past the limit.
                            deadlockDetectorCts.Cancel();
                            await delayTask.ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("WSC.Disconnect unexpected exception: {e}", ex);
                    }
                    finally
                    {
                        // The semaphore is released here if it was taken, so a Send that retries after this
                        // point fails fast on the cancelled token instead of hanging.
                        if (waitTask.Result)
                        {
                            _sendSemaphore.Release();
                        }
                    }
                }, TaskContinuationOptions.OnlyOnRanToCompletion).ContinueAsynchronously(_logger);
            }
        }

        void Disconnected()
        {
            try
            {
                if (OnDisconnected != null)
                {
                    OnDisconnected();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WSC.Disconnected exception when calling OnDisconnected. Ex: {e}", ex);
            }
        }
        public async Task Send(ArraySegment<byte> data, WebsocketDataType dataType, RequestDetails details = null)
        {
            if (this.Websocket == null)
            {
                throw new InvalidOperationException("Send call when not connected");
            }

            if (dataType != WebsocketDataType.Binary && dataType != WebsocketDataType.Text)
            {
                Microsoft.R9.Extensions.Diagnostics.Throws.ArgumentException(nameof(dataType), "DataType should be Binary or Text");
            }

            if (!_cancelTokenSource.IsCancellationRequested)
            {
                bool semaphoreAcquired = false;
                try
                {
                    // try waiting for the chance to do a websocket write until the websocket is canceled
                    await _sendSemaphore.WaitAsync(_cancelTokenSource.Token).RecordIfAsync(details?.Timing, "get write lock").ConfigureAwait(false);
                    semaphoreAcquired = true;
                    
                    // The cancellation token is a mitigation against an unending SendAsync(), at the time of network/lb driver failure.
                    int timeout = (int)TransmitTimeout.TotalMilliseconds;
                    if (timeout > 0)
                    {
                        using (var tokenSrc = CancellationTokenSource.CreateLinkedTokenSource(_cancelTokenSource.Token))
                        {
                            // When the timer fires it cancels only this linked source, so a send
                            // that times out fails just this Send call. The catch then
                            // disconnects.
                            long timerId = _cancellationMassTimer.Schedule(tokenSrc, timeout);
                            try
                            {
                                await _sendAsync.Invoke(data, (int)dataType, true, tokenSrc.Token).ConfigureAwait(false);
                            }
                            finally
                            {
                                _cancellationMassTimer.Cancel(timerId);
                            }
                        }
                    }
                    else
                    {
                        // when we buffer on our end, don't wait for bytes on the wire
                        await _sendAsync(data, (int)dataType, true, _cancelTokenSource.Token).RecordIfAsync(details?.Timing, "buffer flush").ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("WSC.Send error sending websocket data. Ex: {e}", ex);
                    CloseReason = WebSocketCloseReason.ErrorSending;
                    // Disconnect runs while this call still holds the semaphore. Its abort branch
                    // therefore waits in the background until the finally below releases it.
                    Disconnect(WebSocketCloseStatus.InternalServerError);
                    details?.Timing?.Record("socket error");
                    throw;
                }
                finally
                {
                    if (semaphoreAcquired)
                    {
                        _sendSemaphore.Release();
                    }
                }

                // The inactivity timer is reset only after a send succeeds. A failed send rethrows
                // above and never reaches this point.
                ResetInactivityTimer();

                try
                {
                    if (OnDataSent != null)
                    {
                        OnDataSent(data, dataType);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("WSC.Send exception calling OnDataSent. Ex: {e}", ex);
                }
            }
        }

        private void ResetInactivityTimer()
        {
            var inactivityTimeout = InactivityTimeout;
            // This function is on the critical path so we would like to avoid this call entirely if possible.   
            bool closing = _closing;
            if (inactivityTimeout != Timeout.InfiniteTimeSpan && !closing)
            {
                // InactivityTimeout has been set from the default, start or reset the inactivity timer
                ResetDisconnectTimer(inactivityTimeout);
            }
        }

        private void ResetDisconnectTimer(TimeSpan timeout)
        {
            // The new timer is scheduled before the old one is cancelled, so there is never a
            // window with no pending disconnect. Concurrent resets each cancel the id they swapped
            // out.
            long newTimerId = _disconnectMassTimer.Schedule(this, timeout);
            long oldTimerId = Interlocked.Exchange(ref _disconnectTimerId, newTimerId);
            _disconnectMassTimer.Cancel(oldTimerId);
        }

        public void Received(ArraySegment<byte> data, WebsocketDataType dataType, TimingDetails timing = null)
        {
            if (dataType != WebsocketDataType.Binary && dataType != WebsocketDataType.Text)
            {
                Microsoft.R9.Extensions.Diagnostics.Throws.ArgumentException(nameof(dataType), "DataType should be Binary or Text");
            }

            _logger.LogDebug("Received {Count} bytes of {dataType} data", data.Count, dataType);

            // A successful receive, like a successful send, pushes back the inactivity disconnect.
            ResetInactivityTimer();

            try
            {
                if (OnDataReceived != null)
                {
                    OnDataReceived(data, dataType, timing);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WSC.Received exception calling OnDataReceived. Ex: {e}", ex);
            }
        }

        public Action<ArraySegment<byte>, WebsocketDataType, TimingDetails> OnDataReceived { get; set; }

        public Action<ArraySegment<byte>, WebsocketDataType> OnDataSent { get; set; }

        public Action OnConnected { get; set; }

        public Action OnDisconnected { get; set; }

        public Action OnConnectTimedOut { get; set; }
    }

    // helper extension methods to execute necessary reflection code
    public static class HttpListenerContextExtensions
    {
        private static System.Reflection.MethodInfo _miAbort;
        private static System.Reflection.MethodInfo _miHttpWaitForDisconnect;
        private static System.Reflection.PropertyInfo _piRequestQueueHandle;
        private static System.Reflection.FieldInfo _fiConnectionId;

        public static void Abort(this HttpListenerContext context)
        {
            var httpResponse = context.Response;
            if (_miAbort == null)
            {
                _miAbort = context.GetType().GetMethod("Abort", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            }
            
            // Reflection calls the non-public Abort, and the MethodInfo is cached in a static
            // field. Concurrent first calls may both look it up, which is harmless.
            _miAbort.Invoke(context, []);
        }
        
        // Waits until the client has closed the connection, needed to ensure the next time we 
        // call HttpSendHttpResponse it won't think we're reusing a connection
        // and add a chunked terminator.
        public static void WaitForDisconnect(this HttpListenerContext context)
        {
            if (_miHttpWaitForDisconnect == null)
            {
                _piRequestQueueHandle = typeof(HttpListenerContext).GetProperty("RequestQueueHandle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                _fiConnectionId = typeof(HttpListenerRequest).GetField("m_ConnectionId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                var assembly = typeof(HttpListenerContext).Assembly;
                // The native helper lives in a nested type of System.dll, found by name with
                // reflection. It is given the request queue handle and the connection id.
                var nativeUnsafe = assembly.GetType("System.Net.UnsafeNclNativeMethods+HttpApi");
                _miHttpWaitForDisconnect = nativeUnsafe.GetMethod("HttpWaitForDisconnect", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            }

            var httpRequestQueueHandle = _piRequestQueueHandle.GetValue(context, null);
            var connectionId = _fiConnectionId.GetValue(context.Request);

            _miHttpWaitForDisconnect.Invoke(null, [httpRequestQueueHandle, connectionId, IntPtr.Zero]);
        }
    }
}
