/*
 * Manages one server-side client connection over a replaceable ITransport, reading and writing
 * colon-delimited text frames: incoming ping, message, event, disconnect and ack frames are parsed
 * here, and outgoing frames are built here. State changes, callback calls and sends are queued on
 * a Sequentializer so they run one at a time; methods ending in Unseq expect to already be inside
 * it. Connect wires a transport and waits for its connected or timed-out callback; a connected
 * transport can later be replaced by another. Closing runs from DisconnectInternalUnseq or
 * OnTransportDisconnected into DisconnectedUnseq and TerminateUnseq, which removes the socket from
 * its SocketManager. Acks for sent events are matched through the manager's EventNotifiers, keyed
 * by SecretId and event ID.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using Common;
using Common.Awaiting;
using Common.DataStructures;
using Common.Tasks;
using Common.Tracking;
using TrouterLibrary.Interfaces;
using SocketIO.Exceptions;
using SocketIO.Transports;
using SocketIO.Utils;

namespace SocketIO.Sockets
{
    /// <summary>
    /// State moves Initialized → Connected → Disconnecting → Disconnected → Terminated. Connected
    /// is only re-entered by a transport switch, which keeps the state and swaps the transport.
    /// </summary>
    public class Socket : ISocketInternal, ISocketConfig, ISocketProperties, ISocket, IDisposable
    {
        /// <summary>
        /// Default long poll duration
        /// </summary>
        public static readonly TimeSpan DEFAULT_LONG_POLL_DURATION = TimeSpan.FromSeconds(40);

        /// <summary>
        /// Frame prefixes matched against incoming bytes with StartsWith or written out as whole
        /// frames; "0:::dup" is the disconnect frame sent for a duplicate connection.
        /// </summary>
        private static readonly byte[] _zeroColonColon = Encoding.UTF8.GetBytes("0::");
        private static readonly byte[] _zeroColonColonColonDup = Encoding.UTF8.GetBytes("0:::dup");
        private static readonly byte[] _oneColonColon = Encoding.UTF8.GetBytes("1::");
        private static readonly byte[] _twoColonColon = Encoding.UTF8.GetBytes("2::");
        private static readonly byte[] _threeColonColonColon = Encoding.UTF8.GetBytes("3:::");
        private static readonly byte[] _eightColonColon = Encoding.UTF8.GetBytes("8::");

        /// <summary>
        /// Single-byte tokens used while scanning event and ack frames; the bracket scanners
        /// compare only their first byte.
        /// </summary>
        private static readonly byte[] _colon = Encoding.UTF8.GetBytes(":");
        private static readonly byte[] _quote = Encoding.UTF8.GetBytes("\"");

        private static readonly byte[] _fiveColon = Encoding.UTF8.GetBytes("5:");
        private static readonly byte[] _sixColonColonColon = Encoding.UTF8.GetBytes("6:::");

        /// <summary>
        /// JSON keys searched for inside "5:" event frames to find the arguments array and the
        /// event name.
        /// </summary>
        private static readonly byte[] _args = Encoding.UTF8.GetBytes("args");
        private static readonly byte[] _name = Encoding.UTF8.GetBytes("name");
        private static readonly byte[] _openBracket = Encoding.UTF8.GetBytes("[");
        private static readonly byte[] _closeBracket = Encoding.UTF8.GetBytes("]");

        public int NumberOfConnectsDisconnectsCounter;

        private readonly SocketManager _socketManager;
        private readonly Sequentializer _sequentializer;
        private ITransport _transport;
        /// <summary>
        /// _killStopwatch and _killAfter together form the kill deadline read by
        /// ShouldKillInactive; KillAfter restarts both at once, and an infinite _killAfter disables
        /// it.
        /// </summary>
        private readonly Stopwatch _killStopwatch = new Stopwatch();
        TimeSpan _killAfter;
        /// <summary>
        /// Set on the first move from Initialized to Connected; decides whether DisconnectedUnseq
        /// raises OnDisconnected and counts a disconnect.
        /// </summary>
        bool _hasBeenConnected;
        /// <summary>
        /// Advanced with Interlocked.Increment, so the first event sent gets ID 1; the ID also
        /// forms the ack notifier key.
        /// </summary>
        int _nextEventID;

        /// <summary>
        /// Kept as int so DisconnectReason can use Interlocked; 0 means no reason recorded yet.
        /// </summary>
        int _disconnectReason;
        long _disconnectTimerId;
        /// <summary>
        /// Unix milliseconds (UTC) of the last frame from the current transport, written with
        /// Interlocked.Exchange.
        /// </summary>
        long _lastDataReceivedTimestamp;

        /// <summary>
        /// Restarted together with HeartbeatAfter by SetHeartbeatAfter; the interval is infinite
        /// until a transport connects.
        /// </summary>
        public Stopwatch HeartbeatStopwatch { get; } = new Stopwatch();
        public TimeSpan HeartbeatAfter { get; private set; }

        /// <summary>
        /// Backing fields for the timeout properties, whose setters write them from inside the
        /// sequentializer.
        /// </summary>
        TimeSpan _connectTimeout;
        TimeSpan _inactivityTimeout;
        TimeSpan _heartbeatTimeout;

        /// <summary>
        /// Starts in Initialized with the kill deadline set to the connect timeout, so a socket
        /// that never connects is reported by ShouldKillInactive after 30 seconds unless
        /// ConnectTimeout is changed.
        /// </summary>
        public Socket(string id, SocketManager socketManager)
        {
            _socketManager = socketManager;
            _sequentializer = new Sequentializer()
            {
                EventsHandler = _socketManager.SeqMonitor,
            };
            SecretId = id;

            // Written directly because KillAfter(ConnectTimeout) below reads it at once, while the
            // property setters only queue their writes on the sequentializer.
            _connectTimeout = TimeSpan.FromSeconds(30); // Will be changed shortly, but can't be -ve
            InactivityTimeout = TimeSpan.FromSeconds(60);
            ClientTimeout = TimeSpan.FromSeconds(60);
            LongPollDuration = DEFAULT_LONG_POLL_DURATION;
            HeartbeatInterval = TimeSpan.FromSeconds(40);
            TransmitTimeout = TimeSpan.FromSeconds(4);
            MemoryScrub = true;
            BufferPooling = true;

            _hasBeenConnected = false;
            State = SocketState.Initialized;
            _nextEventID = 0;
            _disconnectReason = 0;
            _disconnectTimerId = -1; // Timer IDs are ever-increasing, thus ok to reuse -1 as a default, "empty" value.
            _lastDataReceivedTimestamp = 0;

            // No heartbeat is due before a transport connects; OnTransportConnected replaces both
            // deadlines.
            KillAfter(ConnectTimeout);
            SetHeartbeatAfter(Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Restarts the kill clock; ShouldKillInactive compares elapsed time against s, and
        /// Timeout.InfiniteTimeSpan turns the check off.
        /// </summary>
        void KillAfter(TimeSpan s)
        {
            _killStopwatch.Restart();
            _killAfter = s;
        }

        /// <summary>
        /// Sets when the next heartbeat is due; SendHeartbeat and every received frame on a
        /// Connected socket rearm it.
        /// </summary>
        void SetHeartbeatAfter(TimeSpan s)
        {
            HeartbeatStopwatch.Restart();
            HeartbeatAfter = s;
        }

        public SocketState State { get; private set; }

        public string SecretId { get; private set; }
        public bool SkipConnectedMessages { get; set; }

        public object Extension { get; set; }

        /// <summary>
        /// Reports Unknown while no transport is attached, which holds before the first connect and
        /// after termination.
        /// </summary>
        public TransportType TransportType => _transport?.Type ?? TransportType.Unknown;

        /// <summary>
        /// The setter uses CompareExchange with comparand 0, so it stores a reason only when none
        /// is recorded; the first reason wins until _disconnectReason is written to 0 directly, as
        /// Connect and OnTransportConnected do. Example: setting ServerInitiated and then
        /// Unspecified leaves ServerInitiated.
        /// </summary>
        public SocketDisconnectReason DisconnectReason
        {
            get => (SocketDisconnectReason)Interlocked.CompareExchange(ref _disconnectReason, 0, 0);
            private set => Interlocked.CompareExchange(ref _disconnectReason, (int)value, 0);
        }

        public ITransport Transport => _transport;

        /// <summary>
        /// Example with InactivityTimeout 60s: a Connected socket is due for killing once 60s pass
        /// since the last restart; a Disconnecting, Disconnected or Terminated one gets double the
        /// deadline and is due only after 120s.
        /// </summary>
        public bool ShouldKillInactive
        {
            get
            {
                if (_killAfter == Timeout.InfiniteTimeSpan)
                {
                    return false;
                }
                else
                {
                    var elapsed = _killStopwatch.Elapsed;
                    // Elapsed time more than one second negative is logged as an error and the
                    // socket is reported as due for killing.
                    if (elapsed < TimeSpan.FromSeconds(-1))
                    {
                        _socketManager.Logger.LogError("Unexpected negative socket connected duration: {TotalMilliseconds} ms, socket {SecretId}", elapsed.TotalMilliseconds, TelemetryUtils.ScrubSocketSecretId(SecretId));
                        return true;
                    }
                    else if (elapsed > _killAfter)
                    {
                        if (State != SocketState.Disconnecting && State != SocketState.Disconnected && State != SocketState.Terminated)
                        {
                            // Too long since the last activity.
                            return true;
                        }
                        else
                        {
                            if (elapsed > _killAfter.Add(_killAfter))
                            {
                                // Too long facilitating disconnecting.
                                // Client can't receive our disconnecting message. Kill the socket.
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Checks the state and wires the transport inside the sequentializer, then waits outside
        /// it until OnTransportConnected completes connectionDone or OnTransportConnectTimedOut
        /// faults it. An exception from transport.Connect surfaces from the first await, so
        /// connectionDone is never awaited in that case.
        /// </summary>
        public async Task Connect(ITransport transport)
        {
            Throws.IfNull(transport, nameof(transport));

            TaskCompletionSource<int> connectionDone = new TaskCompletionSource<int>();

            await _sequentializer.RunAction(() =>
            {
                if (State == SocketState.Disconnecting || State == SocketState.Disconnected || State == SocketState.Terminated)
                {
                    var ctx = new LogContext(this);
                    ctx.AddInfo("Transport provided: {0}", transport.Type);
                    ctx.SetEventType("Socket.Connect() invalid state.");
                    _socketManager.Logger.LogWarning(ctx.ToString());
                    throw new InvalidOperationException(ctx.ToString());
                }

                // Cleared directly, bypassing the write-once setter, so the next disconnect of
                // this connection can record its own reason.
                _disconnectReason = 0;
                // The callbacks capture connectionDone, tying the completion of this Connect call
                // to this transport's outcome.
                transport.OnConnected = t => OnTransportConnected(t, connectionDone);
                transport.OnConnectTimedOut = t => OnTransportConnectTimedOut(t, connectionDone);
                // Memory scrubbing is passed on only to WebSocket transports; every other type
                // gets false.
                transport.MemoryScrub = MemoryScrub && transport.Type == TransportType.WebSocket;
                transport.BufferPooling = BufferPooling;
                transport.LongPollDuration = LongPollDuration;
                transport.TransmitTimeout = TransmitTimeout;
                transport.KeepAliveInterval = KeepAliveInterval;
                try
                {
                    transport.Connect();
                }
                catch (Exception)
                {
                    // Unhooks the callbacks so the failed transport cannot later complete
                    // connectionDone or reach this socket, then rethrows to the caller.
                    transport.OnConnected = null;
                    transport.OnConnectTimedOut = null;
                    _socketManager.PerfCounters.WebSocketIOAcceptException();
                    throw;
                }
            }).ConfigureAwait(false);

            await connectionDone.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// The sequentialized part only logs and unhooks the callbacks; connectionDone is faulted
        /// right away without waiting for it, so Connect throws TimeoutException even while the
        /// sequentializer is busy.
        /// </summary>
        void OnTransportConnectTimedOut(ITransport transport, TaskCompletionSource<int> connectionDone)
        {
            _sequentializer.RunAction(() =>
            {
                var ctx = new LogContext(this);
                ctx.AddInfo("Transport passed: {0}", transport);
                _socketManager.Logger.LogInformation(ctx.SetEventType("Socket.OnTransportConnectTimedOut() timeout"));
                transport.OnConnected = null;
                transport.OnConnectTimedOut = null;

                if (transport.Type == TransportType.WebSocket)
                {
                    _socketManager.PerfCounters.WebSocketIOAcceptException();
                }
            }).ContinueWith(
                t => ReportFaultedTask(t),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // Break-out from connection task with exception
            connectionDone.TrySetException(new TimeoutException("Connect timeout"));
        }

        /// <summary>
        /// Three cases. If the socket is already closing, the new transport is closed and Connect
        /// fails. If it is Connected, this is a transport switch: OnDisconnected is raised with
        /// TransportReset, the transports are swapped and the old one is closed. If it is
        /// Initialized, this is the first connect. In the last two cases OnConnected runs and "1::"
        /// is sent unless SkipConnectedMessages is set.
        /// </summary>
        void OnTransportConnected(ITransport transport, TaskCompletionSource<int> connectionDone)
        {
            _sequentializer.RunAction(() =>
            {
                LogContext logCtx = new LogContext(this);

                if (State == SocketState.Disconnecting || State == SocketState.Disconnected || State == SocketState.Terminated)
                {
                    logCtx.AddInfo("Disconnecting transport {0}", transport.Type);
                    _socketManager.Logger.LogWarning(logCtx.SetEventType("Socket.OnTransportConnected() called while disconnecting"));
                    transport.OnConnected = null;
                    transport.OnConnectTimedOut = null;
                    transport.Disconnect();

                    // FWIW Task.Run everywhere doesn't prevent deadlock.
                    Task.Run(() => connectionDone.TrySetException(new InvalidOperationException(logCtx.ToString())));
                    return;
                }

                if (State == SocketState.Connected)
                {
                    logCtx.AddInfo("Switching transport to {0}", transport.Type);
                    _socketManager.Logger.LogInformation(logCtx.SetEventType("Socket.OnTransportConnected() called while connected"));

                    _socketManager.SocketIOEvents.SendTransportSwitchedOnSocket(this, TransportType, transport.Type);

                    // Recorded before OnDisconnected so the handler sees TransportReset; it is
                    // cleared again below once the new transport is in place.
                    DisconnectReason = SocketDisconnectReason.TransportReset;
                    try
                    {
                        if (OnDisconnected != null)
                        {
                            OnDisconnected(this);
                        }
                        else
                        {
                            _socketManager.Logger.LogWarning(logCtx.SetEventType("Socket.OnDisconnected is null, event skipped."));
                        }
                    }
                    catch (Exception ex)
                    {
                        logCtx.AddInfo("Ex: {0}", ex);
                        _socketManager.Logger.LogError(logCtx.SetEventType("Socket.OnTransportConnected() exception in OnDisconnected() callback while socket is Connected."));
                    }
                }

                transport.OnConnected = null;
                transport.OnConnectTimedOut = null;
                // From here on this transport delivers data and close events. The old transport
                // keeps its handlers, but OnTransportData and OnTransportDisconnected ignore it
                // because it no longer equals _transport.
                transport.OnDataReceived = OnTransportData;
                transport.OnDisconnected = OnTransportDisconnected;
                var oldTransport = _transport;
                _transport = transport;

                _disconnectReason = 0;

                // Both deadlines start fresh for the new transport.
                KillAfter(InactivityTimeout);
                SetHeartbeatAfter(HeartbeatInterval);

                if (_socketManager.Logger.IsEnabled(LogLevel.Trace))
                {
                    logCtx.AddInfo("InactivityTimeout={0}; HeartbeatInterval={1}", InactivityTimeout, HeartbeatInterval);
                    _socketManager.Logger.LogTrace(logCtx.SetEventType("Socket.OnTransportConnected() setting Inactivity and Heartbeat intervals."));
                }

                // The connect counter moves only on the first transport; a switch closes the
                // previous transport instead.
                if (State == SocketState.Initialized)
                {
                    State = SocketState.Connected;
                    _hasBeenConnected = true;
                    _socketManager.PerfCounters.SocketIOConnected();
                }
                else if (State == SocketState.Connected)
                {
                    // Proactively close old transport when switching.
                    oldTransport?.Disconnect();
                }

                try
                {
                    if (OnConnected != null)
                    {
                        OnConnected(this);
                    }
                    else
                    {
                        _socketManager.Logger.LogWarning(logCtx.SetEventType("Socket.OnConnected is null, event skipped."));
                    }
                }
                catch (ConflictingSocketException ex)
                {
                    // A ConflictingSocketException fails the Connect call with that exception and
                    // skips the "1::" frame; the socket stays in the state set above.
                    logCtx.AddInfo("Ex:{0}", ex);
                    _socketManager.Logger.LogError(logCtx.SetEventType("Socket.OnTransportConnected() exception while calling OnConnected() callback."));
                    Task.Run(() => connectionDone.TrySetException(ex));
                    return;
                }
                catch (Exception ex)
                {
                    // Any other handler exception is only logged, and the connect still succeeds.
                    logCtx.AddInfo("Ex:{0}", ex);
                    _socketManager.Logger.LogError(logCtx.SetEventType("Socket.OnTransportConnected() exception while calling OnConnected() callback."));
                }

                if (!SkipConnectedMessages)
                {
                    // SendRawUnseq is called directly because this already runs inside the
                    // sequentializer; SendRaw would queue a separate action.
                    SendRawUnseq(new ArraySegment<byte>(_oneColonColon)).ContinueAsynchronously(_socketManager.Logger);
                }

                // Completed on the thread pool so the Connect caller's continuation does not run
                // inline inside this sequentialized action.
                Task.Run(() => connectionDone.TrySetResult(0));
            }).ContinueWith(
                    t => ReportFaultedTask(t),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Queues the "2::" heartbeat frame and restarts the heartbeat deadline immediately, not
        /// when the frame is actually written.
        /// </summary>
        public void SendHeartbeat()
        {
            SendRaw(new ArraySegment<byte>(_twoColonColon));
            SetHeartbeatAfter(HeartbeatInterval);
        }

        /// <summary>
        /// Restarts both deadlines only while Connected, so activity on a closing socket cannot
        /// postpone its forced kill.
        /// </summary>
        void ExtendInactivityTimeout(TimingDetails timing = null)
        {
            _sequentializer.RunAction(() =>
            {
                if (State == SocketState.Connected)
                {
                    KillAfter(InactivityTimeout);
                    SetHeartbeatAfter(HeartbeatInterval);
                    timing?.Record("ping");

                    if (_socketManager.Logger.IsEnabled(LogLevel.Debug))
                    {
                        var ctx = new LogContext(this);
                        ctx.AddInfo("InactivityTimeout={0}", InactivityTimeout);
                        _socketManager.Logger.LogDebug(ctx.SetEventType("ExtendInactivityTimeout"));
                    }
                }
            }).ContinueWith(
                t => ReportFaultedTask(t),
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Frames from any transport other than the current one are ignored. Activity is recorded
        /// first; then OnRawData may claim the frame by returning true. Otherwise the frame is
        /// dispatched by prefix as ping, message, event, disconnect or ack.
        /// </summary>
        void OnTransportData(ITransport transport, ArraySegment<byte> data, TimingDetails timing = null)
        {
            timing?.Record("incoming");

            if (transport != _transport)
            {
                return;
            }

            // Activity is recorded even when OnRawData later consumes the frame.
            ExtendInactivityTimeout(timing);
            _socketManager.PerfCounters.MessageReceived(data.Count);
            Interlocked.Exchange(ref _lastDataReceivedTimestamp, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            // Raw data
            try
            {
                if (OnRawData != null)
                {
                    // A true result stops all further handling, including the empty check and the
                    // prefix dispatch.
                    if (OnRawData(this, data))
                    {
                        return;
                    }
                }
                else
                {
                    var ctx = new LogContext(this);
                    _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.OnRawData is null, event skipped."));
                }
            }
            catch (Exception ex)
            {
                var ctx = new LogContext(this);
                ctx.AddInfo("Ex: {0}", ex);
                _socketManager.Logger.LogError(ctx.SetEventType("Socket.OnTransportData() exception while calling OnRawData() callback. "));
            }

            // Empty or array-less segments still reach OnRawData but are otherwise ignored.
            if (data.Array == null || data.Count == 0)
            {
                return;
            }

            // Carries the timing data into the queued message handler.
            RequestDetails details = new RequestDetails(timing);

            // ping	2::
            if (data.Count == _twoColonColon.Length && data.StartsWith(_twoColonColon))
            {
                // Only an exact "2::" frame is a ping, answered with "8::"; a longer frame
                // starting with "2::" falls through and matches no later prefix, so nothing
                // happens.
                SendRaw(new ArraySegment<byte>(_eightColonColon));
                return;
            }

            // message	3:[id][‘+’]:[message]
            if (data.StartsWith(_threeColonColonColon))
            {
                if (OnMessage != null)
                {
                    // The prefix length skips the "3:::" prefix. For "3:::hi" the message is "hi".
                    // Message parsing is deferred to the sequentializer, so OnMessage never runs
                    // concurrently with state changes, and it is dropped if the socket is no
                    // longer Connected by then.
                    var msg = Encoding.UTF8.GetString(data.Array, data.Offset + _threeColonColonColon.Length, data.Count - _threeColonColonColon.Length);

                    _sequentializer.RunAction(() =>
                    {
                        if (State == SocketState.Connected)
                        {
                            try
                            {
                                OnMessage(this, msg, details);
                            }
                            catch (Exception ex)
                            {
                                var ctx = new LogContext(this);
                                ctx.AddInfo("Ex: {0}", ex);
                                _socketManager.Logger.LogError(ctx.SetEventType($"Socket.OnTransportData() exception while calling OnMessage() callback and raising {_threeColonColonColon} event."));
                            }
                        }
                    }, details).ContinueWith(
                        t => ReportFaultedTask(t),
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

                    return;
                }
                else
                {
                    // With no handler set, the message is logged and dropped.
                    var ctx = new LogContext(this);
                    _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.OnMessage is null, event skipped."));
                    return;
                }
            }

            // event	5:[id][‘+’]:[pathname]:[json]
            if (data.StartsWith(_fiveColon))
            {
                // Three values are cut out of an event frame by byte search: the args array, the
                // value of "name", and the text between the first two colons, which is echoed back
                // as the ack ID. Example: 5:7+::{"name":"foo","args":[1,[2]]} gives jsonStr
                // [1,[2]], eventName foo and name 7+.
                string jsonStr = null;
                string eventName = null;
                string name = null;

                int start, end = -1;
                // IndexOf results are used directly as indexes into data.Array and as loop bounds
                // below.
                start = data.IndexOf(_args);
                if (start >= 0)
                {
                    start = data.IndexOf(_colon, start + _args.Length);
                }

                if (start >= 0)
                {
                    start = data.IndexOf(_openBracket, start + _colon.Length);
                }

                if (start >= 0)
                {
                    // Depth counter over brackets: the array ends at the ']' that brings the depth
                    // back to zero, so nested arrays stay whole; if it never returns to zero, end
                    // stays -1 and jsonStr stays null.
                    var sCount = 0;
                    for (var i = start; i < (data.Offset + data.Count); ++i)
                    {
                        if (data.Array[i] == _openBracket[0])
                        {
                            sCount++;
                        }
                        else if (data.Array[i] == _closeBracket[0])
                        {
                            sCount--;
                            if (sCount == 0)
                            {
                                end = i;
                                break;
                            }
                        }
                    }
                }

                if (start >= 0 && end >= 0)
                {
                    jsonStr = Encoding.UTF8.GetString(data.Array, start, end - start + 1);
                }

                end = -1;
                // Same search for the event name: the first quote after "name" and its colon opens
                // the value, and the next quote closes it.
                start = data.IndexOf(_name);

                if (start >= 0)
                {
                    start = data.IndexOf(_colon, start + _name.Length);
                }

                if (start >= 0)
                {
                    start = data.IndexOf(_quote, start + _colon.Length);
                }

                if (start >= 0)
                {
                    end = data.IndexOf(_quote, start + _quote.Length);
                }

                if (start >= 0 && end >= 0)
                {
                    // _colon and _quote are both one byte, so start + _colon.Length is the first
                    // byte after the opening quote.
                    eventName = Encoding.UTF8.GetString(data.Array, start + _colon.Length, end - start - _colon.Length);
                }

                // The ID field sits between the first and second colon; for "5:7+::" that is "7+",
                // including the '+' that asks for an ack.
                start = data.IndexOf(_colon);
                end = start >= 0 ? data.IndexOf(_colon, start + 1) : -1;
                if (start >= 0 && end > start && end <= data.Offset + data.Count)
                {
                    name = Encoding.UTF8.GetString(data.Array, start + 1, end - start - 1);
                }

                if (OnEvent != null)
                {
                    // Arguments are passed as null when no array was found. A non-null result is
                    // sent back as "6:::" + ID + JSON, for example 6:::7+ followed by
                    // ack.ToJson().
                    var ack = OnEvent(this, eventName, jsonStr != null ? new EventArguments(jsonStr) : null);

                    // With a null result the method falls through, and no later prefix matches a
                    // "5:" frame, so nothing else happens.
                    if (ack != null)
                    {
                        var ackMessage = string.Format("6:::{0}{1}", name, ack.ToJson());

                        SendRaw(new ArraySegment<byte>(Encoding.UTF8.GetBytes(ackMessage)));
                        return;
                    }
                }
                else
                {
                    var ctx = new LogContext(this);
                    _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.OnEvent is null, event skipped."));
                    return;
                }
            }

            // disconnect	0::
            if (data.StartsWith(_zeroColonColon))
            {
                // The reason is recorded, and the actual close is scheduled 4 seconds later
                // through the manager; DisconnectedUnseq cancels that timer if the socket closes
                // first.
                DisconnectReason = SocketDisconnectReason.ClientInitiated;
                _disconnectTimerId = _socketManager.DelayedDisconnect.Schedule(this, TimeSpan.FromSeconds(4));
                return;
            }

            // ack	6:::[id]+[data]
            if (data.StartsWith(_sixColonColonColon))
            {
                // Reads the decimal ID right after "6:::", stopping at the first byte outside
                // ASCII '0'..'9'. Example: 6:::12+["ok"] gives id 12 and eventResult ["ok"].
                int id = 0;
                int index = data.Offset + _sixColonColonColon.Length;
                while (index < data.Offset + data.Count && data.Array[index] >= 48 && data.Array[index] <= 57)
                {
                    id *= 10;
                    id += (data.Array[index] - 48);
                    index++;
                }

                var end = -1;
                // The response array is found with the same bracket-depth scan used for event
                // frames; with no complete array, eventResult stays null.
                var start = data.IndexOf(_openBracket);
                if (start >= 0)
                {
                    var sCount = 0;
                    for (var i = start; i < (data.Offset + data.Count); ++i)
                    {
                        if (data.Array[i] == _openBracket[0])
                        {
                            sCount++;
                        }
                        else if (data.Array[i] == _closeBracket[0])
                        {
                            sCount--;
                            if (sCount == 0)
                            {
                                end = i;
                                break;
                            }
                        }
                    }
                }

                string eventResult = null;
                if (start >= 0 && end >= 0)
                {
                    eventResult = Encoding.UTF8.GetString(data.Array, start, end - start + 1);
                }

                // The key SecretId:id matches the one SendEvent registered, so this completes that
                // caller's pending await.
                var notifierKey = _socketManager.Tlsb.Get(128).Append(SecretId).Append(':').Append(id).ToString();
                _socketManager.EventNotifiers.TrySetResponse(notifierKey, new EventArguments(eventResult));
            }
        }

        /// <summary>
        /// Explicitly disconnects the client (mandatory)
        /// </summary>
        /// <param name="duplicate">Indicate if the disconnect reason was a duplicate connection from another device</param>
        public void Disconnect(bool duplicate)
        {
            // ServerInitiated makes DisconnectInternalUnseq send the frame before closing:
            // "0:::dup" when duplicate is true, "0::" otherwise. This holds only if no other
            // reason was recorded first.
            DisconnectReason = SocketDisconnectReason.ServerInitiated;
            DisconnectInternal(duplicate);
        }

        /// <summary>
        /// Same as Disconnect(bool), but the frame is "0::" followed by the caller's text.
        /// </summary>
        public void Disconnect(string data)
        {
            DisconnectReason = SocketDisconnectReason.ServerInitiated;
            DisconnectInternal(Encoding.UTF8.GetBytes("0::" + data));
        }

        /// <summary>
        /// The close path is chosen by state inside the sequentializer. Initialized: recorded as
        /// ConnectTimeout and terminated at once, without OnDisconnected since the socket never
        /// connected. Connected: recorded as InactivityTimeout and the transport is closed, with no
        /// frame sent unless the recorded reason is ServerInitiated. Otherwise
        /// DisconnectInternalUnseq finishes a Disconnecting socket and does nothing for a
        /// Disconnected or Terminated one.
        /// </summary>
        public void Kill()
        {
            _sequentializer.RunActionAsync(async () =>
            {
                if (State == SocketState.Initialized)
                {
                    DisconnectReason = SocketDisconnectReason.ConnectTimeout;
                    DisconnectedUnseq();
                    return;
                }
                else if (State == SocketState.Connected)
                {
                    if (_socketManager.Logger.IsEnabled(LogLevel.Trace))
                    {
                        var ctx = new LogContext(this);
                        ctx.AddInfo("After InactivityTimeout={0}", InactivityTimeout);
                        _socketManager.Logger.LogTrace(ctx.SetEventType("Socket.Kill() disconnecting inactive socket"));
                    }

                    DisconnectReason = SocketDisconnectReason.InactivityTimeout;
                    await DisconnectInternalUnseq(_zeroColonColon).ConfigureAwait(false);
                    return;
                }
                else
                {
                    var ctx = new LogContext(this);
                    ctx.AddInfo("After InactivityTimeout={0}", InactivityTimeout);
                    _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.Kill() forcing disconnect"));

                    DisconnectReason = SocketDisconnectReason.Unspecified;
                    await DisconnectInternalUnseq(_zeroColonColon).ConfigureAwait(false);
                    return;
                }
            });
        }

        /// <summary>
        /// Maps the duplicate flag to the frame sent on a server-initiated close.
        /// </summary>
        public void DisconnectInternal(bool duplicate)
        {
            DisconnectInternal(duplicate ? _zeroColonColonColonDup : _zeroColonColon);
        }

        /// <summary>
        /// Queues the close on the sequentializer; the queued task is handed to
        /// ContinueAsynchronously with the logger.
        /// </summary>
        void DisconnectInternal(byte[] data)
        {
            _sequentializer.RunActionAsync(() => DisconnectInternalUnseq(data)).ContinueAsynchronously(_socketManager.Logger);
        }

        /// <summary>
        /// On a Connected socket, it sends data if the reason is ServerInitiated, marks the socket
        /// Disconnecting and asks the transport to close; the transport's close event then finishes
        /// the job. A call while Disconnecting finishes at once, and any other state does nothing.
        /// </summary>
        async Task DisconnectInternalUnseq(byte[] data)
        {
            LogContext logCtx = new LogContext(this);
            if (State == SocketState.Connected)
            {
                if (DisconnectReason == SocketDisconnectReason.ServerInitiated)
                {
                    await SendRawUnseq(new ArraySegment<byte>(data)).ConfigureAwait(false);
                }

                _socketManager.Logger.LogTrace(logCtx.SetEventType("Socket.DisconnectInternalUnseq() disconnecting Connected socket"));

                // The setter keeps any reason already recorded, so this takes effect only when
                // none was set.
                DisconnectReason = SocketDisconnectReason.Unspecified;
                State = SocketState.Disconnecting;
                if (_transport != null)
                {
                    // Completion continues in OnTransportDisconnected once the transport reports
                    // that it has closed.
                    _transport.Disconnect();
                }
                else
                {
                    // Safeguard from rogue event piling that tries to close the socket;
                    DisconnectedUnseq();
                }
                return;
            }

            if (State == SocketState.Disconnecting)
            {
                _socketManager.Logger.LogInformation(logCtx.SetEventType("Socket.DisconnectInternalUnseq() force disconnect Disconnecting socket"));

                DisconnectReason = SocketDisconnectReason.Unspecified;
                DisconnectedUnseq();
            }
        }

        /// <summary>
        /// Only the current transport ends the socket, and its CloseReason becomes the disconnect
        /// reason only if none is recorded. Example: after Kill stores InactivityTimeout, a remote
        /// close still leaves InactivityTimeout. A closing earlier transport after a switch is only
        /// logged.
        /// </summary>
        void OnTransportDisconnected(ITransport transport)
        {
            _sequentializer.RunAction(() =>
            {
                if (transport == _transport)
                {
                    // Already terminated and disconnected event was raised
                    if (State == SocketState.Disconnected || State == SocketState.Terminated)
                    {
                        return;
                    }

                    switch (_transport.CloseReason)
                    {
                        case TransportCloseReason.ClosedRemotely:
                            DisconnectReason = SocketDisconnectReason.TransportClosedRemotely; break;
                        case TransportCloseReason.ErrorReceiving:
                            DisconnectReason = SocketDisconnectReason.TransportErrorReceiving; break;
                        case TransportCloseReason.ErrorSending:
                            DisconnectReason = SocketDisconnectReason.TransportErrorSending; break;
                        case TransportCloseReason.ExceededMessageSizeLimit:
                            DisconnectReason = SocketDisconnectReason.TransportExceededMessageSizeLimit; break;
                        case TransportCloseReason.ConnectTimeout:
                        case TransportCloseReason.Unknown:
                        default:
                            DisconnectReason = SocketDisconnectReason.TransportLost; break;
                    }
                    DisconnectedUnseq();
                }
                else
                {
                    // Switching transport causes this. Not worthy or error-level log
                    var ctx = new LogContext(this);
                    ctx.AddInfo("Transport disconnected: {0}; Current transport CloseReson: {1}", transport?.Type, _transport?.CloseReason);
                    _socketManager.Logger.LogInformation(ctx.SetEventType("Socket.OnTransportDisconnected() transport missmatch. Expected during transport switch."));
                }
            }).ContinueWith(
                    t => ReportFaultedTask(t),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        // Sequentialized
        void DisconnectedUnseq()
        {
            // Must run inside the sequentializer. It raises OnDisconnected only for sockets that
            // ever connected, and always ends in TerminateUnseq.
            State = SocketState.Disconnected;

            _socketManager.DelayedDisconnect.Cancel(_disconnectTimerId);
            // Reset so a later cancel cannot target this timer ID again.
            _disconnectTimerId = -1;

            if (_hasBeenConnected)
            {
                _socketManager.PerfCounters.SocketIODisconnected();
                try
                {
                    if (OnDisconnected != null)
                    {
                        OnDisconnected(this);
                    }
                    else
                    {
                        var ctx = new LogContext(this);
                        _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.OnDisconnected is null, event skipped."));
                    }

                }
                catch (Exception ex)
                {
                    var ctx = new LogContext(this);
                    ctx.AddInfo("Ex: {0}", ex);
                    _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.DisconnectedUnseq() exception while calling OnDisconnected() callback."));
                }
            }

            TerminateUnseq();
        }

        // Sequentialized
        void TerminateUnseq()
        {
            // Must run inside the sequentializer. OnTerminated is raised while Transport is still
            // attached; afterwards all transport callbacks are unhooked and the transport is
            // dropped, so TransportType reports Unknown.
            State = SocketState.Terminated;

            var ctx = new LogContext(this);
            // A false result means the manager no longer listed this ID; this is logged with a
            // stack trace and termination continues.
            if (!_socketManager.RemoveSocket(SecretId))
            {
                ctx.AddInfo("Stack trace {0}", Environment.StackTrace);
                _socketManager.Logger.LogError(ctx.SetEventType("Socket.TerminateUnseq() Attempting to remove unlisted socket from lookup"));
            }

            try
            {
                if (OnTerminated != null)
                {
                    OnTerminated(this);
                }
                else
                {
                    _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.OnTerminated is null, event skipped."));
                }
            }
            catch (Exception ex)
            {
                ctx.AddInfo("Ex: {0}", ex);
                _socketManager.Logger.LogWarning(ctx.SetEventType("Socket.TerminateUnseq() exception while calling OnTerminated() callback"));
            }

            if (_transport != null)
            {
                _transport.OnConnected = null;
                _transport.OnDataReceived = null;
                _transport.OnDisconnected = null;
                _transport.OnConnectTimedOut = null;
                _transport = null;
            }
        }

        /// <summary>
        /// Builds the "3:::" frame in one buffer sized from the UTF-8 byte count. Example: "hi"
        /// gives the 6 bytes 3:::hi.
        /// </summary>
        public void SendMessage(string msg, RequestDetails details = null)
        {
            var bytes = new byte[_threeColonColonColon.Length + Encoding.UTF8.GetByteCount(msg)];
            Buffer.BlockCopy(_threeColonColonColon, 0, bytes, 0, _threeColonColonColon.Length);
            Encoding.UTF8.GetBytes(msg, 0, msg.Length, bytes, _threeColonColonColon.Length);

            SendRaw(new ArraySegment<byte>(bytes), details);
        }

        /// <summary>
        /// Registers a notifier under SecretId:eventID before sending, so even a fast ack finds it,
        /// then sends 5:&lt;id&gt;+::{"name":...,"args":...}. Example: ID 3, name ping and null
        /// args send 5:3+::{"name":"ping"}, and the reply 6:::3+[...] is parsed back to ID 3 in
        /// OnTransportData, completing the await. The token is handed to the notifier.
        /// </summary>
        public async Task<IEventArguments> SendEvent(string name, IEventArguments args, CancellationToken token)
        {
            var eventID = Interlocked.Increment(ref _nextEventID);
            var notifierKey = _socketManager.Tlsb.Get(128).Append(SecretId).Append(':').Append(eventID).ToString();
            ResponseNotifyCompletion<IEventArguments> result = null;
            if (!_socketManager.EventNotifiers.TryCreate(
                    notifierKey,
                    token,
                    ref result))
            {
                // An ID already in use throws here, before anything is sent.
                Throws.ArgumentException(nameof(notifierKey), "Non-unique event ID");
            }

            var builder = _socketManager.Tlsb.Get(512);
            builder.Append("5:").Append(eventID).Append("+::{\"name\":\"").Append(name).Append('"');
            if (args != null)
            {
                builder.Append(",\"args\":").Append(args.ToJson());
            }
            builder.Append('}');

            SendRaw(new ArraySegment<byte>(Encoding.UTF8.GetBytes(builder.ToString())));
            return await result;
        }

        /// <summary>
        /// No '+' after the ID and no notifier, so no ack is awaited; the ID still comes from the
        /// shared counter, and sending also extends the inactivity deadline.
        /// </summary>
        public void SendEvent(string name, IEventArguments args)
        {
            var eventID = Interlocked.Increment(ref _nextEventID);
            var builder = _socketManager.Tlsb.Get();
            builder.Append("5:").Append(eventID).Append("::{\"name\":\"").Append(name).Append('"');
            if (args != null)
            {
                builder.Append(",\"args\":").Append(args.ToJson());
            }
            builder.Append('}');

            SendRaw(new ArraySegment<byte>(Encoding.UTF8.GetBytes(builder.ToString())));
            ExtendInactivityTimeout();
        }

        /// <summary>
        /// Queues the write on the sequentializer so it starts only after earlier queued actions;
        /// the transport send is not awaited inside the action, so the next action can start before
        /// it finishes.
        /// </summary>
        public void SendRaw(ArraySegment<byte> bytes, RequestDetails details = null)
        {
            _sequentializer.RunAction(() =>
            {
                SendRawUnseq(bytes, details).ContinueAsynchronously(_socketManager.Logger);
            }, details).ContinueWith(
                    t => ReportFaultedTask(t),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Sends only while Connected; in any other state the bytes are dropped without notice.
        /// Failures are counted and logged (Information for an inner HttpListenerException, Warning
        /// otherwise) and are not rethrown.
        /// </summary>
        async Task SendRawUnseq(ArraySegment<byte> bytes, RequestDetails details = null)
        {
            if (State == SocketState.Connected)
            {
                try
                {
                    await _transport.Send(bytes, details).ConfigureAwait(false);
                    _socketManager.PerfCounters.MessageSent(bytes.Count);
                }
                catch (Exception ex)
                {
                    var ctx = new LogContext(this);
                    ctx.AddInfo("Ex: {0}", ex);
                    ctx.SetEventType($"Socket.SendRawUnseq() exception while sending data");
                    _socketManager.PerfCounters.SocketIOSendException();

                    if (ex.InnerException != null && ex.InnerException.GetType() == typeof(HttpListenerException))
                    {
                        _socketManager.Logger.LogInformation(ctx.ToString());
                    }
                    else
                    {
                        _socketManager.Logger.LogWarning(ctx.ToString());
                    }
                }
            }
        }

        // Seq
        Task ReportFaultedTask(Task task, [CallerMemberName]string method = null)
        {
            // Attached with NotOnRanToCompletion and NotOnCanceled, so it runs only for faulted
            // tasks; CallerMemberName records the member holding the ContinueWith, for example
            // ConnectTimeout for that setter.
            LogContext ctx = new LogContext(this);
            ctx.AddInfo("Ex:{0}", task.Exception);
            _socketManager.Logger.LogError(ctx.SetEventType($"Socket.{method}() exception"));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when a message is received from the other end point
        /// </summary>
        public Action<ISocket, string, RequestDetails> OnMessage { get; set; }

        /// <summary>
        /// Called when the client successfully connects to the end point
        /// </summary>
        public Action<ISocket> OnConnected { get; set; }

        /// <summary>
        /// Called when the other end point disconnects from this client
        /// </summary>
        public Action<ISocket> OnDisconnected { get; set; }

        /// <summary>
        /// Called when the Socket is Terminated
        /// </summary>
        public Action<ISocket> OnTerminated { get; set; }

        /// <summary>
        /// Handler for "5:" event frames; a non-null return value is sent back as the ack.
        /// </summary>
        public Func<ISocket, string, IEventArguments, IEventArguments> OnEvent { get; set; }

        /// <summary>
        /// Sees every frame from the current transport before parsing; returning true stops further
        /// handling.
        /// </summary>
        public Func<ISocket, ArraySegment<byte>, bool> OnRawData { get; set; }

        /// <summary>
        /// The setter queues its write, so the getter can return the old value until it runs; a new
        /// value restarts the kill deadline only while the socket is still Initialized.
        /// </summary>
        public TimeSpan ConnectTimeout
        {
            get => _connectTimeout;
            set
            {
                _sequentializer.RunAction(() =>
                {
                    _connectTimeout = value;
                    if (State == SocketState.Initialized)
                    {
                        KillAfter(value);
                    }
                }).ContinueWith(
                    t => ReportFaultedTask(t),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        /// <summary>
        /// Queued like ConnectTimeout; a new value restarts the kill deadline only while Connected,
        /// and is used again on every received frame and every transport connect.
        /// </summary>
        public TimeSpan InactivityTimeout
        {
            get => _inactivityTimeout;
            set
            {
                _sequentializer.RunAction(() =>
                {
                    _inactivityTimeout = value;
                    if (State == SocketState.Connected)
                    {
                        KillAfter(value);
                    }
                }).ContinueWith(
                    t => ReportFaultedTask(t),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        public TimeSpan ClientTimeout { get; set; }

        /// <summary>
        /// LongPollDuration, KeepAliveInterval, TransmitTimeout, MemoryScrub and BufferPooling are
        /// copied onto each transport in Connect, so changes reach only transports connected
        /// afterwards.
        /// </summary>
        public TimeSpan LongPollDuration { get; set; }

        /// <summary>
        /// Queued like the other timeouts; restarts the heartbeat deadline only while Connected,
        /// and is read again by SendHeartbeat and on each activity.
        /// </summary>
        public TimeSpan HeartbeatInterval
        {
            get => _heartbeatTimeout;
            set
            {
                _sequentializer.RunAction(() =>
                {
                    _heartbeatTimeout = value;
                    if (State == SocketState.Connected)
                    {
                        SetHeartbeatAfter(value);
                    }
                }).ContinueWith(
                    t => ReportFaultedTask(t),
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        public TimeSpan KeepAliveInterval { get; set; }

        public TimeSpan TransmitTimeout { get; set; }

        public bool MemoryScrub { get; set; }

        public bool BufferPooling { get; set; }

        /// <summary>
        /// Plain read of the value written with Interlocked.Exchange; 0 until the first frame
        /// arrives.
        /// </summary>
        public long LastDataReceiveTimestamp => _lastDataReceivedTimestamp;

        /// <summary>
        /// Only the Extension object is disposed, and only if it implements IDisposable; the
        /// transport and the sequentializer are left untouched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                (Extension as IDisposable)?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
