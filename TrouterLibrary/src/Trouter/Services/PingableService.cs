/*
 * Adds the ping/pong handling and the timeout setup to the socket service that sits on top of
 * Service. At handshake it turns off server heartbeats and derives each socket's inactivity and
 * long-poll durations from the query string, the User-Agent header or configuration. Raw frames
 * are checked against two ping shapes: a bare "p", and a "5:"-prefixed ping event carrying a
 * numeric id. Both are answered directly with prebuilt pong bytes, and other frames go to the base
 * class. Every ping path and most other traffic tick the socket's user-activity reporter, and each
 * raw frame also triggers a background authorization check.
 */
using System;
using System.Net;
using System.Text;
using System.Runtime.CompilerServices;

using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Redaction;

using System.Diagnostics.CodeAnalysis;

using TrouterLibrary.Interfaces;
using SocketIO.Sockets;
using TrouterLibrary.Trouter.BigData;
using Common.Config;
using Common.DataStructures;
using Common.MessageStore;
using Common.Outbound;
using Common.Pooling;
using Common.RoutingTable;
using Common.Tasks;
using Common.Tracking;
using Common.Util;
using Common.WebSocketTunnel;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.Throttlers;
using TrouterLibrary.Trouter.UserActivity;


namespace TrouterLibrary.Trouter.Services
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public abstract class PingableService : Service
    {
        static readonly byte[] _zeroColonColon = Encoding.UTF8.GetBytes("0::");
        static readonly byte[] _p = Encoding.UTF8.GetBytes("p");

        static readonly byte[] _ping = Encoding.UTF8.GetBytes("+::{\"name\":\"ping\"}");
        static readonly byte[] _pong = Encoding.UTF8.GetBytes("+[\"pong\"]");

        static readonly byte[] _fiveColon = Encoding.UTF8.GetBytes("5:");
        static readonly byte[] _sixColonColonColon = Encoding.UTF8.GetBytes("6:::");

        /// <summary>
        /// Ping ids below this count are answered from a shared buffer built once; larger ids need
        /// a fresh allocation per pong.
        /// </summary>
        const int _preallocatedPongs = 2880;
        readonly ArraySegment<byte>[] _pongs;
        readonly ArraySegment<byte> _abbrevPong;
        readonly RegexMatcher<TimeSpan> _inactivityTimeoutRegexMatcher;

        protected PingableService(
            ILoggerFactory loggerFactory,
            ITrouterConfiguration config,
            IRateThrottler handshakeRateThrottler,
            IHealthProbe healthProbe,
            IEnvironmentInfo environmentInfo,
            INotary notary,
            IPolicyController policyController,
            IMappingUpdater conMappingUpdater,
            IAllocationUserStore allocationUserStore,
            IMessageStore messageStore,
            IRequestSender requestSender,
            ITrouterPerfCounters perfCounters,
            IMeter meter,
            ITrouterMetrics metrics,
            IBigDataClient bigDataClient,
            IHttpClient httpClient,
            ISocketAuthorizationValidatorFactory socketAuthorizationValidatorFactory,
            IRecyclableMemoryStreamFactory memoryStreamFactory,
            IRedactorProvider redactorProvider)
            : base(loggerFactory, config, handshakeRateThrottler, healthProbe, environmentInfo, notary, policyController, conMappingUpdater, allocationUserStore, messageStore, requestSender, perfCounters, meter, metrics, bigDataClient, httpClient, socketAuthorizationValidatorFactory, memoryStreamFactory, redactorProvider)
        {
            // Each pong gets a fixed 24-byte slot. The longest one, id 2879, is 4 ("6:::") + 4
            // digits + 9 (the pong suffix) = 17 bytes, so slots never overlap.
            byte[] sixColonColonColonPongData = new byte[24 * _preallocatedPongs];
            _pongs = new ArraySegment<byte>[_preallocatedPongs];
            for (int i = 0; i < _preallocatedPongs; i++)
            {
                var idAsBytes = Encoding.UTF8.GetBytes(i.ToString());
                Buffer.BlockCopy(_sixColonColonColon, 0, sixColonColonColonPongData, 24 * i, _sixColonColonColon.Length);
                Buffer.BlockCopy(idAsBytes, 0, sixColonColonColonPongData, 24 * i + _sixColonColonColon.Length, idAsBytes.Length);
                Buffer.BlockCopy(_pong, 0, sixColonColonColonPongData, 24 * i + _sixColonColonColon.Length + idAsBytes.Length, _pong.Length);
                // The segment covers only the bytes written, so id 12 yields the 15-byte "6:::12"
                // followed by the pong suffix.
                _pongs[i] = new ArraySegment<byte>(sixColonColonColonPongData, 24 * i, _sixColonColonColon.Length + idAsBytes.Length + _pong.Length);
            }
            _abbrevPong = new ArraySegment<byte>(_p);

            _inactivityTimeoutRegexMatcher = new RegexMatcher<TimeSpan>(config.InactivityTimeoutMap);
        }

        public override void ConfigureSocketOnSuccessfulHandshake(ISocketConfig socket, IHandshakeRequest handshakeRequest)
        {
            // Heartbeat and keep-alive intervals are set to infinite so the server never sends
            // them, and liveness rests on client pings and the inactivity timeout.
            socket.HeartbeatInterval = System.Threading.Timeout.InfiniteTimeSpan;
            socket.KeepAliveInterval = System.Threading.Timeout.InfiniteTimeSpan;
            string timeout = handshakeRequest.Query("timeout");

            TimeSpan inactivityTimeout;

            // A positive integer "timeout" query value wins. Zero, negative or non-numeric values
            // fall through to the User-Agent regex map and then to the configured default.
            if (!string.IsNullOrWhiteSpace(timeout) && int.TryParse(timeout, out int timeoutInSec) && timeoutInSec > 0) //Precedence To query string if found
            {
                inactivityTimeout = TimeSpan.FromSeconds(timeoutInSec);
            }
            else if (!(handshakeRequest.Header("User-Agent") is string userAgent && _inactivityTimeoutRegexMatcher.TryMatch(userAgent, out inactivityTimeout))) //Else search for inactivity in regex map
            {
                inactivityTimeout = _config.InactivityTimeoutDefault; //Else use default inactivity timeout
            }

            // Clamp order is cap, then floor, then margin. For example, a requested 900s with a
            // 600s maximum, a 30s long-poll minimum and a 10s margin gives 600, stays 600, then
            // becomes 610s.
            inactivityTimeout = TrouterDateTimeUtil.Min(inactivityTimeout, _config.MaxInactivityTimeout);
            inactivityTimeout = TrouterDateTimeUtil.Max(inactivityTimeout, _config.LongPollMinimumDuration); //Client timeout should be greater than long poll interval (for safe side)        
            inactivityTimeout += _config.InactivityTimeoutMargin;

            socket.InactivityTimeout = inactivityTimeout;
            // The client timeout is set to the same margin-inclusive value.
            socket.ClientTimeout = socket.InactivityTimeout;

            ConfigureLongPollDuration(socket, handshakeRequest, inactivityTimeout);
        }
        
        void ConfigureLongPollDuration(ISocketProperties socket, IHandshakeRequest handshakeRequest, TimeSpan inactivityTimeout)
        {
            var pollIntervalSec = handshakeRequest.Query("pollIntervalSec");

            // A missing or non-integer "pollIntervalSec" uses the configured LongPollDuration, and
            // zero is accepted and then raised to the minimum.
            if (int.TryParse(pollIntervalSec, out var pollDurationInSeconds) && (pollDurationInSeconds >= 0))
            {
                var pollDuration = TimeSpan.FromSeconds(pollDurationInSeconds);
                // The margin is subtracted again so the poll cannot exceed the clamped timeout. In
                // the example above, 610s minus 10s caps the poll at 600s.
                pollDuration = TrouterDateTimeUtil.Min(pollDuration, inactivityTimeout.Subtract(_config.InactivityTimeoutMargin));   //max poll duration can be inactivity timeout
                pollDuration = TrouterDateTimeUtil.Max(pollDuration, _config.LongPollMinimumDuration);

                socket.LongPollDuration = pollDuration;
            }
            else
            {
                socket.LongPollDuration = _config.LongPollDuration;
            }            
        }

        protected override bool OnSocketRawData(ISocket socket, ArraySegment<byte> data)
        {
            // The authorization check runs in the background on every raw frame and does not block
            // or change how the frame is handled.
            CheckSocketAuthorization(socket, _logger);
            // Only a frame that is exactly "p" gets the one-byte "p" reply; returning true keeps
            // it from reaching the base handler.
            if (data.Count == _p.Length && data.StartsWith(_p))
            {
                TickUserActivity(socket);
                _perfCounters.PingRequest();
                socket.SendRaw(_abbrevPong);
                return true;
            }

            // Ping events are at most 24 bytes and start with "5:". The digits right after the
            // prefix form the id echoed in the reply, so "5:12" followed by the ping payload is
            // answered with the pong for id 12.
            if (data.Count <= 24 && data.StartsWith(_fiveColon) && data.IndexOf(_ping) >= data.Offset)
            {
                TickUserActivity(socket);
                _perfCounters.PingRequest(); // need to keep tracking even if we abbreviate the pong
                int id = 0;
                int start = data.Offset + _fiveColon.Length;
                int len = start;
                // Parsing stops at the first non-digit. With no digits, id stays 0 and the
                // preallocated pong for 0 is sent.
                while (data.Array[len] >= (byte)'0' && data.Array[len] <= (byte)'9')
                {
                    id = 10 * id + (data.Array[len] - (byte)'0');
                    len++;
                }

                if (id < _preallocatedPongs)
                {
                    socket.SendRaw(_pongs[id]);
                    return true;
                }

                // For ids of 2880 and above, the reply copies the client's digit bytes as sent
                // rather than formatting the parsed number.
                byte[] pong = new byte[_sixColonColonColon.Length+(len-start)+_pong.Length];
                Buffer.BlockCopy(_sixColonColonColon, 0, pong, 0, _sixColonColonColon.Length);
                Buffer.BlockCopy(data.Array, start, pong, _sixColonColonColon.Length, len-start);
                Buffer.BlockCopy(_pong, 0, pong, _sixColonColonColon.Length+(len-start), _pong.Length);
                socket.SendRaw(new ArraySegment<byte>(pong));
                return true;
            }
            // Frames starting with "5:" that were not caught as pings, and frames starting with
            // "0::", go to the base handler without counting as user activity.
            if (!data.StartsWith(_fiveColon) && !data.StartsWith(_zeroColonColon))
            {
                TickUserActivity(socket);
            }
            return base.OnSocketRawData(socket, data);
        }

        protected override IEventArguments OnSocketEvent(ISocket socket, string name, IEventArguments args)
        {
            // A ping that arrives as a parsed event gets its pong as the event's return arguments
            // instead of a raw send.
            if (name.Equals("ping", StringComparison.OrdinalIgnoreCase))
            {
                TickUserActivity(socket);
                _perfCounters.PingRequest();
                return new EventArguments("[\"pong\"]");
            }

            return base.OnSocketEvent(socket, name, args);
        }

        /// <summary>
        /// eventSource defaults to the calling member's name, so the reporter sees
        /// "OnSocketRawData" or "OnSocketEvent" as the source.
        /// </summary>
        void TickUserActivity(ISocket socket, [CallerMemberName] string eventSource = null)
        {
            //Client heartbeat resets server-side user activity
            // no matter whether it's handled, we have to reset user activity here
            if (!(((ISocketProperties)socket).Extension is SocketExtension socketExtension))
            {
                return;
            }

            IUserActivityReporter reporter = socketExtension.UserActivityReporter;

            if (reporter == null)
            {
                return;
            }

            // The tick task is discarded, so a slow reporter does not delay the pong.
            _ = reporter.Tick(((ISocketProperties)socket).TransportType, eventSource).ContinueAsynchronously(_logger);
        }

        static void CheckSocketAuthorization(ISocket socket, ILogger logger)
        {
            if (!(((ISocketProperties)socket).Extension is SocketExtension socketExtension))
            {
                return;
            }

            ISocketAuthorizationValidator authorizationValidator = socketExtension.SocketAuthorizationValidator;
            if (authorizationValidator == null)
            {
                return;
            }

            // The validation task is discarded, so any result or failure is handled off this call
            // path, and OnSocketRawData carries on at once.
            _ = authorizationValidator.ValidateAuthorizationAsync().ContinueAsynchronously(logger);
        }
    }
}
