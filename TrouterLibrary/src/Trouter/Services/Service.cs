/*
 * Runs the server side of a persistent client socket connection: it issues and checks signed
 * connection allocations, accepts or rejects socket handshakes, and forwards HTTP-style requests
 * over a connected socket, awaiting the matching reply. OnHandshake validates a signature or
 * allocates a new one, then attaches a SocketExtension and the socket callbacks. OnSocketConnect
 * registers the socket in the shared socket dictionary, OnSocketDisconnect removes it, and the
 * message store and connection mapping are updated around both. Forward parks a notifier keyed by
 * version, connection id and request id; OnSocketMessage completes that notifier or routes the
 * reply back as an unexpected response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Awaiting;
using Common.Config;
using Common.DataStructures;
using Common.MessageStore;
using Common.Model;
using Common.Outbound;
using Common.Pooling;
using Common.RoutingTable;
using Common.Tasks;
using Common.Text;
using Common.Timeouts;
using Common.Tracking;
using Common.Util;
using Common.WebSocketTunnel;
using Microsoft.CommonSchema.Services.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Redaction;
using Microsoft.R9.Extensions.Time;
using SocketIO.Sockets;
using SocketIO.Utils;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.BigData;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Logging;
using TrouterLibrary.Trouter.MessageLoss;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.Throttlers;
using TrouterLibrary.Trouter.UserActivity;
using LogContext = TrouterLibrary.Trouter.Logging.LogContext;

namespace TrouterLibrary.Trouter.Services
{
    /// <summary>
    /// The base abstract class of the Trouter service that implements IService.
    /// Inherit from this class to create specific versions of the service
    /// </summary>
    public abstract class Service : IService, IDisposable
    {
        /// <summary>
        /// Event name for tracking client authenticaiton warnings
        /// </summary>
        public const string EventNameClientAuthWarning = "EventClientAuthWarning";

        // All timestamps should have been created within the last 5 minutes
        private const int _timeMarginInS = 300;

        /// <summary>
        /// Shared by every Service instance because it is static. OnSocketConnect adds its
        /// incremented value modulo 1000 to ConnectedTimestamp, so sockets connecting in the same
        /// millisecond still get different timestamps in most cases.
        /// </summary>
        private static int _connectedTimestampFudge;

        private readonly IRateThrottler _handshakeRateThrottler;
        private readonly IHealthProbe _healthProbe;
        private readonly IEnvironmentInfo _environmentInfo;
        private readonly ILoggerFactory _loggerFactory;
        protected readonly ITrouterConfiguration _config;
        private readonly INotary _notary;
        private readonly IPolicyController _policyController;
        /// <summary>
        /// Holds one scheduled cancellation per in-flight Forward call. Schedule returns a key that
        /// Forward's finally block passes to Cancel, so a reply that arrives before the timeout
        /// stops the scheduled cancellation from firing later. Disposed in Dispose.
        /// </summary>
        private readonly CancellationMassTimer _cancellationMassTimer = new CancellationMassTimer();
        /// <summary>
        /// May be null. When null, the connection mapping is neither stored on connect nor removed
        /// on disconnect.
        /// </summary>
        private readonly IMappingUpdater _conMappingUpdater;
        /// <summary>
        /// Used only when EnableAllocationUserStore is set: AllocateAsync writes a user per new
        /// connection id, OnHandshake reads it back, and a failed handshake removes it again.
        /// </summary>
        private readonly IAllocationUserStore _allocationUserStore;
        protected readonly ITrouterPerfCounters _perfCounters;
        private readonly ITrouterMetrics _metrics;
        protected readonly IBigDataClient _bigDataClient;

        private readonly IMessageStoreProcessor _messageStoreProcessor;
        /// <summary>
        /// Wraps _messageStoreProcessor. Started per socket after connect and its retries cancelled
        /// on disconnect, but only for sockets that were actually unregistered.
        /// </summary>
        private readonly MessageStoreTimer _messageStoreTimer;
        /// <summary>
        /// Runs the background disconnect loop started in Start and stopped in Stop. Its rate
        /// limits and warning interval are pushed in from configuration at construction and kept
        /// current by the Subscribe calls in the constructor.
        /// </summary>
        internal readonly SocketMaintenance m_socketMaintainer;
        /// <summary>
        /// Per-thread reusable builder. Only CalculateRequestID uses it, which avoids allocating a
        /// new StringBuilder for every forwarded request or reply.
        /// </summary>
        private readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);
        /// <summary>
        /// Computed once in the constructor and copied into every Allocation as IPAddress.
        /// </summary>
        private readonly string _serverIP;
        /// <summary>
        /// Read once from PortMtls. It is used as the port of Allocation.Url and is also handed to
        /// the TokenManager.
        /// </summary>
        private readonly int _mtlsPort;
        private readonly ITokenManager _tokenManager;
        /// <summary>
        /// Maps connection ids to live sockets. Register happens on connect, TryUnregister on
        /// disconnect, and Find is used by Forward and by the duplicate check during a POST
        /// handshake.
        /// </summary>
        private readonly ISocketDictionary _socketDictionary;
        protected readonly ILogger _logger;
        /// <summary>
        /// Counts socket connects and terminations so InduceGc can force a collection every N
        /// operations. Start resets it to zero.
        /// </summary>
        int _socketOperationsCounter;


        /// <summary>
        /// This Activity source is intended for client-side instrumentation within trouter to track forwarding to important milestones (ie. SendRequest, RecievedResponse)
        /// </summary>
        public static readonly ActivitySource TrouterServiceActivitySource = new ActivitySource(nameof(TrouterServiceActivitySource));

        /// <summary>
        /// Gets a value indicating Version ("v3" or "v4")
        /// </summary>
        public abstract string Version { get; }

        /// <summary>
        /// Gets a value indicating how long the signature should be valid
        /// </summary>
        public abstract TimeSpan SignatureTtl { get; }

        /// <summary>
        /// Gets the URL for directing client to reconnect to node.
        /// </summary>
        /// <param name="host">The reconnect url</param>
        /// <returns>The URL to recconnect</returns>
        public abstract Uri GetReconnectUrl(string host);

        /// <summary>
        /// Set socket on successful handshake for later change
        /// </summary>
        /// <param name="socket">The web socket</param>
        /// <param name="handshakeRequest">The handshake request</param>
        public abstract void ConfigureSocketOnSuccessfulHandshake(ISocketConfig socket, IHandshakeRequest handshakeRequest);

        /// <summary>
        /// Gets a value indicating whether the service is stopped
        /// </summary>
        public bool Stopped { get; private set; }

        /// <summary>
        /// Instantiates a new version of the Trouter service
        /// </summary>
        /// <param name="loggerFactory">Trouter logger to log statements</param>
        /// <param name="config">Trouter configuration class</param>
        /// <param name="handshakeRateThrottler">Websocket handshake throttler</param>
        /// <param name="healthProbe">Websocket health triggers</param>
        /// <param name="environmentInfo">Trouter environment configuration info</param>
        /// <param name="notary">The notary apparatus</param>
        /// <param name="policyController">PolicyController client to control websocket connection</param>
        /// <param name="conMappingUpdater">The connection mapping updater and cleaner</param>
        /// <param name="allocationUserStore">The allocation user storage</param>
        /// <param name="messageStore">The service for communicating with MStore</param>
        /// <param name="requestSender">The processor that will send requests to the tunnel client</param>
        /// <param name="perfCounters">Trouter perf counters recorders</param>
        /// <param name="meter">R9 specific Open Telemetry metric class/target</param>
        /// <param name="metrics">Trouter perfCounters metric target</param>
        /// <param name="bigDataClient">The bigdata client instance</param>
        /// <param name="httpClient">Http client</param>
        /// <param name="socketAuthorizationValidatorFactory">Factory to create a validator for sender of authorization to Trouter</param>
        /// <param name="memoryStreamFactory">Factory to source Memory Streams from</param>
        /// <param name="redactorProvider">Trouter redactor provider to log redacted statements</param>
        protected Service(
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
        {
            // Version is abstract and is read here, inside the base constructor, before the
            // derived constructor body has run. A derived Version must therefore return a value
            // that does not depend on fields set in the derived constructor.
            _loggerFactory = Throws.IfNull(loggerFactory, nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger("Service" + Version);
            _config = Throws.IfNull(config, nameof(config));
            _handshakeRateThrottler = Throws.IfNull(handshakeRateThrottler, nameof(handshakeRateThrottler));
            // Optional. The throttling step in OnHandshake treats a null probe as healthy.
            _healthProbe = healthProbe;
            _environmentInfo = Throws.IfNull(environmentInfo, nameof(environmentInfo));
            _notary = Throws.IfNull(notary, nameof(notary));
            _policyController = Throws.IfNull(policyController, nameof(policyController));
            _conMappingUpdater = conMappingUpdater;
            _allocationUserStore = allocationUserStore;
            // The processor is given this service, so message store processing can reach back into
            // it. It is created here rather than injected, which means _messageStoreProcessor is
            // never null in this class.
            _messageStoreProcessor = new MessageStoreProcessor(loggerFactory, _config, this, messageStore, metrics);
            // Shared by Forward-side helpers: user activity reporters created during handshakes
            // and SendUnexpectedResponseAsync both send through it.
            _requestSender = requestSender;
            _perfCounters = Throws.IfNull(perfCounters, nameof(perfCounters));
            _metrics = Throws.IfNull(metrics, nameof(metrics));
            // The meter is null-checked again on the next line, so either metric creation fails
            // fast with the same argument name.
            _failedConnectionAttemptMetric = Metric.CreateFailedConnectionAttemptMetric(Throws.IfNull(meter, nameof(meter)));
            _allocationRequestMetric = Metric.CreateAllocationRequestMetric(Throws.IfNull(meter, nameof(meter)));
            _bigDataClient = Throws.IfNull(bigDataClient, nameof(bigDataClient));
            _httpClient = httpClient;
            // The timer must be created after _messageStoreProcessor, because it wraps that
            // processor.
            _messageStoreTimer = new MessageStoreTimer(_messageStoreProcessor, _loggerFactory);
            _socketAuthorizationValidatorFactory = socketAuthorizationValidatorFactory;
            _memoryStreamFactory = memoryStreamFactory;
            _redactorProvider = redactorProvider;
            // Resolves a product context from a username and platform. OnHandshake passes the
            // result into the client filter info for user activity reporting.
            _productContextResolver = new ProductContextResolver(_config);
            // A separate logger whose category is EventNameClientAuthWarning.
            // IsValidAuthForConnection writes to it when a v3 reconnect fails authorization but is
            // still allowed through.
            _clientUnauthorizedConnectionWarningLogger = loggerFactory.CreateLogger(EventNameClientAuthWarning);

            // Both filters start from an empty filter string. The subscriptions on the next lines
            // replace it whenever the corresponding configuration key changes.
            _uarForwarderClientFilter = new ClientFilter(_logger, string.Empty);
            _uarCnsClientFilter = new ClientFilter(_logger, string.Empty);
            _config.Subscribe<string>("UserActivityReportingToForwarderFilter", value => _uarForwarderClientFilter.Update(value));
            _config.Subscribe<string>("UserActivityReportingToCnsFilter", value => _uarCnsClientFilter.Update(value));
            _disposed = false;
            // The detector receives the service logger, so conflicts it reports appear under this
            // service's logger category.
            _socketDictionary = new SocketDictionary(loggerFactory, new ConflictingSocketDetector(_logger));
            // Pending Forward calls are stored here, keyed by the string that CalculateRequestID
            // builds. Forward creates an entry and awaits it; OnSocketMessage completes it with
            // TrySetResponse. A key that already exists makes TryCreate fail, which Forward
            // reports as a duplicate request.
            _notifiers = new ResponseNotifyCompletionDictionary<string, UpstreamResponse>();
            _mtlsPort = _config.PortMtls;
            // Connection ids and signed resources are produced and parsed with
            // ConnectionIdSignatureKey. The mTLS port is narrowed to ushort before being passed
            // in.
            _tokenManager = new TokenManager(loggerFactory, _config.ConnectionIdSignatureKey, (ushort)_mtlsPort);
            // Used only by SendUnexpectedResponseAsync, to turn a request header's source address
            // and port into a forwarder URI.
            _sourceAddressValidator = new TrouterRequestSourceUriProcessor(_config, _environmentInfo);

            // GetReconnectUrl is passed as a delegate, so the maintenance loop can ask the derived
            // class for reconnect targets when it drops sockets. The initializer seeds the three
            // limits from the current configuration.
            m_socketMaintainer = new SocketMaintenance(loggerFactory, _config, metrics, _socketDictionary, GetReconnectUrl, _perfCounters)
            {
                MaxDisconnectsPerSecond = _config.MaxDisconnectsPerSecond,
                MaxDrainDisconnectsPerSecond = _config.MaxDrainDisconnectsPerSecond,
                WarningInterval = _config.DisconnectWarningInterval
            };

            // Each subscription copies later configuration changes straight into the running
            // maintainer, so these limits can change without a restart.
            _config.Subscribe<double>(nameof(_config.MaxDisconnectsPerSecond), value => m_socketMaintainer.MaxDisconnectsPerSecond = value);
            _config.Subscribe<double>(nameof(_config.MaxDrainDisconnectsPerSecond), value => m_socketMaintainer.MaxDrainDisconnectsPerSecond = value);
            _config.Subscribe<TimeSpan>(nameof(_config.DisconnectWarningInterval), value => m_socketMaintainer.WarningInterval = value);
            _config.Subscribe<bool>(nameof(_config.MStoreMessageLossEnabled), value => _config.MStoreMessageLossEnabled = value);
            // When the environment reports no IP address, IPAddress(0) is used instead, and its
            // string form becomes the fallback.
            _serverIP = (_environmentInfo.IPAddress ?? new IPAddress(0)).ToString();
            // The constructor calls Start, so the service is running and its maintenance loop is
            // live as soon as construction returns.
            Start();
        }

        /// <summary>
        /// Start the service (if not already running)
        /// </summary>
        public void Start()
        {
            // Clears the flag that Stop and Dispose set, so handshakes are accepted again after a
            // restart.
            Stopped = false;
            _socketOperationsCounter = 0;
            // The loop task is not awaited. The continuation runs only when the task faults,
            // because the options exclude both successful and cancelled completion. A crash is
            // therefore logged as critical rather than lost unobserved.
            m_socketMaintainer.Run().ContinueWith(t => _logger.LogCritical("Start - SocketMaintenance loop crashed! {exception}", t.Exception), TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// The active sockets
        /// </summary>
        public ISocketDictionary ActiveSockets => _socketDictionary;

        /// <summary>
        /// Shut down the service and disconnect all sockets
        /// </summary>
        /// <param name="gradualDisconnect">is shutdown gradual?</param>
        /// <param name="reason">The reason for the server initiated disconnect</param>
        /// <returns>Task to complete the shutdown</returns>
        public async Task Stop(bool gradualDisconnect, ServerInitiatedDisconnectReason reason)
        {
            // Set before draining begins, so OnHandshake answers new handshakes with Unavailable
            // while existing sockets are being dropped.
            Stopped = true;
            // A gradual stop spreads the disconnects over 4.75 minutes (285 seconds); otherwise
            // all sockets are dropped within 10 seconds.
            var interval = gradualDisconnect ? TimeSpan.FromMinutes(4.75) : TimeSpan.FromSeconds(10);
            await m_socketMaintainer.DropAllAndStop(interval, reason).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes input Ccid and validates it, performing transformations (if necessary)
        /// </summary>
        /// <param name="requestHostName">The host name of the request</param>
        /// <param name="ccid">The client correlation ID - Usually a GUID, but arbitrary length strings are supported if under the max length</param>
        /// <param name="connectionId">The ID for the connection</param>
        /// <param name="signedResource">The signed resource</param>
        /// <returns>Allocation object. Contains the input ccid, again possibly transformed and some new stuff </returns>
        /// <exception cref="FormatException">When CCID is too long</exception>
        public Allocation FillAllocation(string requestHostName, string ccid, string connectionId, string signedResource)
        {
            // ValidateCcid may throw FormatException for an over-long value. It may also return
            // null, and that case is handled when ConnectedClientID is set below.
            ccid = Util.ValidateCcid(ccid);      // Validate and possibly transform input Ccid => Output Ccid

            var deploymentDefaultCName = _config.DeploymentDefaultCName;
            var forwarderCName = _config.ForwarderCName;
            Allocation allocation = new Allocation();

            allocation.ConnectionId = connectionId;
            // Without a ccid, the second half of the connection id is used. For a 10-character id,
            // Substring(5) keeps the last 5 characters; for an 11-character id it keeps the last
            // 6.
            allocation.ConnectedClientID = ccid ?? connectionId.Substring(connectionId.Length / 2);
            allocation.SignedResource = signedResource;
            // SocketIOUrl and Client2clientUrl point at the deployment's default name on the SSL
            // port. Url and SecureUrl point at the forwarder name, on the mTLS and forwarder ports
            // respectively.
            allocation.SocketIOUrl = $"https://{deploymentDefaultCName}:{_config.PortSsl}/";
            allocation.Url = $"https://{forwarderCName}:{_mtlsPort}/{ForwardingPath(connectionId)}";
            allocation.SecureUrl = $"https://{forwarderCName}:{_config.PortForwarder}/{ForwardingPath(connectionId)}";

            allocation.HealthURL = $"https://{requestHostName}:{_config.PortSsl}/{Version}/{"h"}";
            allocation.Port = _config.PortSsl;
            allocation.IPAddress = _serverIP;
            allocation.Client2clientUrl = $"https://{deploymentDefaultCName}:{_config.PortSsl}";
            return allocation;
        }

        private string ForwardingPath(string connectionId)
        {
            // For Version "v4" and connection id "abc", this returns "v4/f/abc/". The trailing
            // slash lets the URLs built from it end in a path separator.
            return Version + "/f/" + connectionId + "/";
        }

        /// <summary>
        /// Async call - Allocate a new ConnectionId and matching signed resource.
        /// </summary>
        /// <param name="requestHostName">The host name of the request</param>
        /// <param name="ccid">The client correlation ID</param>
        /// <param name="username">The username</param>
        /// <param name="epid">The endpoint ID</param>
        /// <param name="tenantId">The tenant ID</param>
        /// <returns>An allocation</returns>
        public async Task<Allocation> AllocateAsync(string requestHostName, string ccid, string username, string epid, string tenantId)
        {
            // The username's SHA-256 hash is embedded in the signed token. A later reconnect can
            // then compare the hash against the authorized user without the token holding the
            // username itself.
            byte[] hash = Sha256Creator.Create(username);
            string newID = _tokenManager.GenerateId();
            string signedResource = _tokenManager.GenerateToken(newID, hash);
            bool success;
            // Only when the user store is enabled can allocation fail. With the store disabled,
            // success is always true.
            if (_config.EnableAllocationUserStore)
            {
                AllocationUser allocationUser = new AllocationUser(username, epid, tenantId);
                success = await _allocationUserStore.StoreUserForConnection(newID, allocationUser, new SendUpdateMappingTelemetry(_metrics.MappingOperationMetric)).ConfigureAwait(false);
            }
            else
            {
                success = true;
            }

            // A null result means the user store write failed. Both OnHandshake and
            // AuthAndAllocate turn null into a ServiceUnavailable outcome.
            return success ? FillAllocation(requestHostName, ccid, newID, signedResource) : null;
        }

        /// <summary>
        /// Forward a trouter request to a websocket client and wait for the reply or timeout
        /// </summary>
        /// <param name="socket">Socket</param>
        /// <param name="upstreamID">Upstream device trouter ID</param>
        /// <param name="upRequest">Trouter request</param>
        /// <param name="details">Request details for MStore (e.g. block storage/forwarding)</param>
        /// <param name="requestSource">The source of the request</param>
        /// <returns>The reply from the websocket client</returns>
        public async Task<UpstreamResponse> Forward(ISocket socket, string upstreamID, UpstreamRequest upRequest, RequestDetails details = null, TrouterRequestSource requestSource = TrouterRequestSource.DirectForwarderRequest)
        {
            // The request must carry a parseable trouter-request header. Without one, the request
            // is rejected with 400 before any socket lookup happens.
            string requestHeader = upRequest.Headers.GetValueOrDefault("trouter-request");

            var request = TrouterRequestHeader.Parse(requestHeader);
            if (request == null)
            {
                _logger.LogInformation("Forward - request failed, header Trouter-Request not found. Server: 400 Bad request");
                return new UpstreamResponse(upRequest.RequestID, requestHeader).UpdateResponseWithStatusCode(HttpStatusCode.BadRequest,
                                                                                              "400 Bad request",
                                                                                              ResponseGeneratedBy.Server);
            }

            // These header values are used only for logging; a missing header simply leaves the
            // value null.
            upRequest.Headers.TryGetValue("X-Microsoft-Skype-Chain-ID", out var activityId);
            upRequest.Headers.TryGetValue("X-Microsoft-Skype-Message-ID", out var messageId);
            upRequest.Headers.TryGetValue("MS-CV", out var correlationVector);
            upRequest.Headers.TryGetValue("User-Agent", out var userAgent);

            LogContext logCtx = new LogContext();
            logCtx.ConnectionId = upstreamID;
            logCtx.DeliveryId = request.DeliveryId;
            logCtx.Version = Version;
            logCtx.RequestId = upRequest.RequestID.ToString();
            logCtx.AddInfo("activityId={0}; messageId={1}; cv={2}, clientCorrId={3}",
                            activityId, messageId, correlationVector,
                            (socket?.Extension as SocketExtension)?.ClientCorrelationID);
            _logger.LogInformation(logCtx.SetEventType(
                                $"Forward - Received request from {requestSource}; upRequestUrl={upRequest.Url}; userAgent={userAgent}"));

            // A null socket, or a socket without a SocketExtension, means the connection is gone.
            // This is reported as 404, the same code used when the socket closes mid-request.
            if (!(socket?.Extension is SocketExtension ext))
            {
                _logger.LogInformation(logCtx.SetEventType("Forward - request failed, socket not found. Server: 404 Not found"));
                return new UpstreamResponse(upRequest.RequestID, requestHeader).UpdateResponseWithStatusCode(HttpStatusCode.NotFound,
                                                                                                             "404 Not found",
                                                                                                             ResponseGeneratedBy.Server);
            }
            logCtx.Socket = socket;
            logCtx.ConnectedClientId = ext.ConnectedClientID;

            // The socket found by id must belong to the same connection id. An ordinal mismatch
            // returns 500 instead of sending the request to the wrong client.
            if (string.CompareOrdinal(upstreamID, ext.ConnectionId) != 0)
            {
                _logger.LogWarning(logCtx.SetEventType("Forward - request failed, upstreamID does not match socket.Extension.ConnectionId " + ext.ConnectionId));
                return new UpstreamResponse(upRequest.RequestID, requestHeader).UpdateResponseWithStatusCode(HttpStatusCode.InternalServerError,
                                                                                                             "500 upstreamID does not match socket.Extension.ConnectionId",
                                                                                                             ResponseGeneratedBy.Server);
            }

            // With forwarding blocked, the request gets a synthetic 200 marked as
            // client-generated, and nothing is sent to the socket.
            if (_config.BlockForwarding)
            {
                return new UpstreamResponse(upRequest.RequestID, requestHeader).UpdateResponseWithStatusCode(HttpStatusCode.OK,
                                                                                                             "OK",
                                                                                                             ResponseGeneratedBy.Client);
            }
            else if (requestSource == TrouterRequestSource.DirectForwarderRequest && _config.MaxForwardingPerMinutePerConnection > 0 && !ext.PerMinuteRateLimiter.IsAllowedSingle())
            {
                _perfCounters.ForwardingRequestThrottled();
                _logger.LogInformation(logCtx.SetEventType("Forward - request failed, Server: 429 Too Many Requests"));
                return new UpstreamResponse(upRequest.RequestID, requestHeader).UpdateResponseWithStatusCode(HttpStatusCode.TooManyRequests,
                                                                                                             "429 Too Many Requests",
                                                                                                             ResponseGeneratedBy.Server);
            }

            // Builds the key that OnSocketMessage will rebuild from the reply. Both sides use the
            // socket's ServiceVersion and ConnectionId plus the numeric request id, for example
            // "v4:abc:17".
            string upstreamClientRequestID = CalculateRequestID(ext.ServiceVersion, ext.ConnectionId, upRequest.RequestID.Id);
            UpstreamResponse upResponse = new UpstreamResponse(upRequest.RequestID, requestHeader);

            // Socket could be disconnected in the middle and will not get response.
            var linkedDisconnectionSource = CancellationTokenSource.CreateLinkedTokenSource(ext.DisconnectionCancellationSource.Token);
            // The outer finally disposes the linked token source on every path, including early
            // returns and exceptions.
            try
            {
                ResponseNotifyCompletion<UpstreamResponse> responseNotifier = null;
                // TryCreate fails when a notifier already exists for this key, which means another
                // Forward call is already waiting for a reply to the same request id on this
                // connection.
                if (!_notifiers.TryCreate(upstreamClientRequestID, linkedDisconnectionSource.Token, ref responseNotifier))
                {
                    upResponse.UpdateResponseWithStatusCode(HttpStatusCode.InternalServerError,
                                                            "500 Internal server error",
                                                            ResponseGeneratedBy.Server);
                    _logger.LogWarning(logCtx.SetEventType("Forward - request failed. Duplicate forwarding request. Server: 500 Internal server error"));
                    return upResponse;
                }
                // The timeout is taken from the request, bounded by the forwarding and
                // idle-connection settings. The client is told 500 ms less: with a 30 second
                // timeout, Trouter-Timeout is "29500", so the client should reply before the
                // server gives up.
                TimeSpan timeout = upRequest.GetTimeout(_config.ForwardingTimeout, _config.HttpIdleConnectionTimeout);
                TimeSpan messageTimeout = timeout - TimeSpan.FromMilliseconds(500);
                upRequest.Headers["Trouter-Timeout"] = ((long)messageTimeout.TotalMilliseconds).ToString();
                // Cookie headers are stripped before the request is sent to the client.
                // PostProcessResponse removes them again from the reply.
                upRequest.Headers.Remove("Set-Cookie");
                upRequest.Headers.Remove("Cookie");
                string messageJson = upRequest.ToJsonString();
                _logger.LogInformation(logCtx.SetEventType(
                                    $"Forward - Sending request to client with timeout {timeout}, reqBody={(upRequest.Body == null ? "null" : $"{upRequest.Body.Length} chars")}"));
                details?.Timing?.Record("prepare");

                var stopwatch = Stopwatch.StartNew();
                // The message is sent before the notifier is awaited. The notifier already exists,
                // so a reply arriving immediately can still find its entry.
                socket.SendMessage(messageJson, details);
                Interlocked.Increment(ref ext.ActiveForwardingRequests);
                // When the timeout elapses, the timer cancels the linked source. The catch block
                // below tells a timeout apart from a disconnect by checking the disconnection
                // source itself.
                long key = _cancellationMassTimer.Schedule(linkedDisconnectionSource, timeout);
                try
                {
                    try
                    {
                        // Completes when OnSocketMessage calls TrySetResponse with the same key.
                        // It throws OperationCanceledException on a timeout or a disconnect.
                        upResponse = await responseNotifier;

                        details?.Timing?.Record("await reply", responseNotifier.Details?.Timing);
                        stopwatch.Stop();

                        // Acts as a second guard on top of the keyed notifier: a reply whose id
                        // differs from the request is turned into 502.
                        if (upResponse.RequestID.Id != upRequest.RequestID.Id)
                        {
                            upResponse.UpdateResponseWithStatusCode(HttpStatusCode.BadGateway,
                                                                    "502 Bad gateway",
                                                                    ResponseGeneratedBy.Server);
                            _logger.LogWarning(logCtx.SetEventType(
                                               $"Forward - request with number {upRequest.RequestID} failed, Received response with ID {upResponse.RequestID}. Server: 502 Bad gateway"));
                        }
                        else
                        {
                            // Client-supplied Trouter-CCID and Trouter-Roundtrip values are
                            // removed in PostProcessResponse and then written here from
                            // server-side data.
                            PostProcessResponse(upResponse, logCtx);
                            upResponse.Headers["Trouter-CCID"] = ext.ConnectedClientID;
                            upResponse.Headers["Trouter-Roundtrip"] =
                                stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
                            _logger.LogInformation(logCtx.SetEventType(
                                                   $"Forward - request succeed. Received response from client, statusCode={upResponse.Status}, responseBody={(upResponse.Body == null ? "null" : $"{upResponse.Body.Length} chars")}, msPerStep={details?.Timing}"));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // The disconnection source is cancelled by OnSocketDisconnect. If it is
                        // set, the socket closed and the result is 404; otherwise the mass timer
                        // fired and the result is 504.
                        if (ext.DisconnectionCancellationSource.IsCancellationRequested)
                        {
                            upResponse.UpdateResponseWithStatusCode(HttpStatusCode.NotFound,
                                                                    "404 Not found",
                                                                    ResponseGeneratedBy.Server);
                            _logger.LogInformation(logCtx.SetEventType("Forward - request failed. Socket closed during request. Server: 404 Not found"));
                            details?.Timing.Record("disconnected");
                        }
                        else
                        {
                            upResponse.UpdateResponseWithStatusCode(HttpStatusCode.GatewayTimeout,
                                                                    "504 Gateway timeout",
                                                                    ResponseGeneratedBy.Server);
                            _logger.LogInformation(logCtx.SetEventType(
                                                   $"Forward - request failed. Request timeout. Server: 504 Gateway timeout. UpstreamClientTimeoutSec={ext.UpstreamClientTimeout.TotalSeconds}"));
                            details?.Timing?.Record("timeout");
                        }
                    }
                }
                finally
                {
                    // Runs whether or not a reply arrived. It removes the scheduled cancellation,
                    // decrements the active-request count incremented after sending, and stamps
                    // the last forwarding time.
                    _cancellationMassTimer.Cancel(key);
                    Interlocked.Decrement(ref ext.ActiveForwardingRequests);
                    ext.LastForwardingDate = DateTime.UtcNow;
                }

            }
            finally
            {
                linkedDisconnectionSource.Dispose();
            }
            return upResponse;
        }

        /// <summary>
        /// Marks the reply as client-generated unless it says it came from the client library, then
        /// strips headers the server owns. Trouter-CD is normalized: a numeric Trouter-CD is
        /// re-emitted as a plain long, a non-numeric one is removed, and when it is absent it is
        /// derived from a trouter-client or tc JSON header.
        /// </summary>
        private void PostProcessResponse(UpstreamResponse upResponse, LogContext logCtx)
        {
            upResponse.GeneratedBy = ResponseGeneratedBy.Client;
            // The Trouter-Responder header takes precedence. generatedByClientLib is consulted
            // only when Trouter-Responder is absent, and only a parseable true marks the reply as
            // coming from the client library.
            if (upResponse.Headers.TryGetValue("Trouter-Responder", out string responder))
            {
                if (Enum.TryParse(responder, out ResponseGeneratedBy responderEnum) && responderEnum == ResponseGeneratedBy.ClientLib)
                {
                    upResponse.GeneratedBy = ResponseGeneratedBy.ClientLib;
                }
            }
            else if (upResponse.Headers.TryGetValue("generatedByClientLib", out string isResponderLib))
            {
                if (bool.TryParse(isResponderLib, out var result) && result)
                {
                    upResponse.GeneratedBy = ResponseGeneratedBy.ClientLib;
                }
            }
            upResponse.Headers.Remove("Trouter-CCID");
            upResponse.Headers.Remove("Trouter-Latency");
            upResponse.Headers.Remove("Trouter-Roundtrip");
            upResponse.Headers.Remove("Set-Cookie");
            upResponse.Headers.Remove("Cookie");

            if (upResponse.Headers.TryGetValue("Trouter-CD", out string clientDurationStr))
            {
                if (long.TryParse(clientDurationStr, out long clientDuration))
                {
                    // Re-formatting the parsed value drops anything that long.TryParse tolerated,
                    // so " 42" becomes "42".
                    upResponse.Headers["Trouter-CD"] = clientDuration.ToString();
                }
                else
                {
                    upResponse.Headers.Remove("Trouter-CD");
                }
            }
            else if (upResponse.Headers.TryGetValue("trouter-client", out string clientHeaderStr) ||
                     upResponse.Headers.TryGetValue("tc", out clientHeaderStr))
            {
                TrouterClientHeader tcHeader = TrouterClientHeader.FromJsonString(clientHeaderStr);
                if (tcHeader != null)
                {
                    upResponse.Headers["Trouter-CD"] = tcHeader.ClientDuration.ToString(CultureInfo.InvariantCulture);
                }
                else if (logCtx != null)
                {
                    // logCtx can be null here; in that case an unparseable client header is
                    // dropped silently, with no log entry.
                    _logger.LogWarning(logCtx.SetEventType($"Forward - request failed. Unable to parse Trouter client header '{clientHeaderStr}'"));
                }
            }
        }

        #region Handshake (connect socket)

        /// <summary>
        /// Reads the signature fields from the query string. Missing or unparseable st and se
        /// values become 0, a missing sp defaults to the lower-cased Connect permission, and scae
        /// counts as true only when it is exactly "1".
        /// </summary>
        private static SignatureData ExtractSignatureDataFromRequest(IHandshakeRequest request)
        {
            long.TryParse(request.Query("st"), out var signedStartUnixTimestamp);
            long.TryParse(request.Query("se"), out var signedExpiryUnixTimestamp);
            return new SignatureData
            {
                SignedResource = request.Query("sr"),
                SignedStartUnixTimestamp = signedStartUnixTimestamp,
                SignedExpiryUnixTimestamp = signedExpiryUnixTimestamp,
                SignedPermissions = request.Query("sp") ?? $"{NotarizedPermission.Connect}".ToLowerInvariant(),
                SignedContinuousAccessEvaluation = request.Query("scae") == "1",
                Issuer = request.Query("issuer")
            };
        }

        /// <summary>
        /// Handler for receiving a handshake request for either a new or recurring connection
        /// </summary>
        /// <param name="socket">Websocket representation</param>
        /// <param name="request">Request that is being handshaked</param>
        /// <param name="response">The response sent back to the client</param>
        public async Task OnHandshake(ISocketConfig socket, IHandshakeRequest request, IHandshakeResponse response)
        {
            // Decides whether a socket handshake is accepted, in a fixed order: validate any
            // signature, reject when blocked or stopped, redirect while draining, check the client
            // header, throttle, reject during timed drain and for an over-long epid, allocate a
            // new connection when needed, check the connection id, and finally set up the socket.
            // Every rejection records a failed connection attempt and returns without touching the
            // socket.
            AuthAllocation authAllocation = null;
            SignatureData signature = null;
            ServiceHandshakeResult handshakeResult = new ServiceHandshakeResult();
            var handshakeStopwatch = Stopwatch.StartNew();
            var timingDetails = new TimingDetails(handshakeStopwatch);
            bool connectedToWrongNode = false;
            byte[] usernameHash = null;
            LogContext logCtx = new LogContext(socket, Version);
            _logger.LogDebug(logCtx.SetEventType("Socket handshake"));
            var url = request.Uri;
            // Quick connect covers the /socket.io/connect path with or without a trailing segment.
            // Only quick connect can reconnect with an existing signature, allocate a new
            // connection, or be redirected.
            bool isQuickConnect = url.AbsolutePath.StartsWith("/socket.io/connect/", StringComparison.Ordinal) || url.AbsolutePath.Equals("/socket.io/connect", StringComparison.Ordinal);
            bool isNewAllocation = false;
            // Set once a new allocation has written a user to the store. If the handshake then
            // fails before the end of the try block, the finally block removes that user again.
            bool removeAllocationUserOnFailure = false;
            string userAgent = request.Header("User-Agent") ?? request.Header("Trouter-User-Agent");
            string shortUserAgent = userAgent.Shorten();
            string clientCorrelationID = request.Header("X-ClientCorrelationId") ?? request.Query("cor_id");
            string connectionAttempt = request.Header("X-ConnectionAttempts") ?? request.Query("con_num");
            string ccid = request.Query("ccid");
            string policyControllerUsername = null;
            string policyControllerTenantId = null;
            bool isValidTrouterClientHeader = request.TryGettingValidTrouterClientHeader(out var tcHeader, out var trouterClient);
            if (!isValidTrouterClientHeader)
            {
                _logger.LogWarning(
                    logCtx.SetEventType($"OnHandshake - Invalid Trouter client header tcHeader='{tcHeader}'"));
            }

            // With a sig parameter the handshake is treated as a reconnect, and the signature is
            // validated. Without one it is marked Missing, which a quick connect later resolves by
            // allocating a new connection.
            string sig = request.Query("sig");
            if (sig != null)
            {
                signature = ExtractSignatureDataFromRequest(request);

                timingDetails.Record("ParseSig");
                //v4 always dropping if query.con_num is empty
                if (Version == "v4"
                    && (string.IsNullOrWhiteSpace(connectionAttempt) || !isValidTrouterClientHeader))
                {
                    response.BadRequest();
                    var value = isValidTrouterClientHeader ? "missingConnectionAttempt" : "invalidClientHeader";
                    Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, value, trouterClient, null, "handshake", null);
                    _allocationRequestMetric.Add(1, Version, nameof(OnHandshake), "Failed");
                    return;
                }

                // A result already attached to the request is reused. Otherwise the notary
                // validates the signature for the Connect permission.
                var validationResult = request.SignatureValidationResult ?? _notary.Validate(signature, sig, NotarizedPermission.Connect, m_socketMaintainer.WarningInterval);
                handshakeResult = new ServiceHandshakeResult(validationResult);
                if (isQuickConnect && handshakeResult.IsValid)
                {
                    (string connId, usernameHash, connectedToWrongNode) = _tokenManager.ExtractId(signature.SignedResource);
                    if (connId == null)
                    {
                        _logger.LogInformation(logCtx.SetEventType("OnHandshake - reconnect with invalid signature - WrongInstance"));
                        handshakeResult.Fail("WrongInstance", "");
                    }
                    else
                    {
                        // Only v3 actually checks authorization here; for other versions it
                        // returns success with no username. The username and tenant it returns are
                        // kept for the user activity setup later.
                        var (isValidAuth, username, tenantId) = await IsValidAuthForConnection(connId, usernameHash, Version, request, ccid, trouterClient).ConfigureAwait(false);
                        policyControllerUsername = username;
                        policyControllerTenantId = tenantId;
                        if (!isValidAuth)
                        {
                            _logger.LogInformation(logCtx.SetEventType("OnHandshake - reconnect with invalid signature - NoPermission"));
                            handshakeResult.Fail("NoPermission", "");
                        }
                        else
                        {
                            // Rebuilds the allocation from the still-valid signature rather than
                            // issuing a new one. ccid is taken from the rebuilt allocation, which
                            // may have derived it from the connection id.
                            authAllocation = RecreateAllocationUsingValidSignature(request.Uri.Host, sig, signature,
                                                                                   connId, ccid);
                            ccid = authAllocation.Allocation.ConnectedClientID;

                            logCtx.ConnectionId = connId;
                            logCtx.ConnectedClientId = ccid;
                            _allocationRequestMetric.Add(1, Version, nameof(OnHandshake), "Reused");

                            _logger.LogInformation(logCtx.SetEventType("OnHandshake - reconnect with valid signature"));
                        }
                    }
                }

                // A failed quick-connect reconnect is recorded here but not rejected. The flow
                // continues, so the client can still receive a fresh allocation further down.
                if (isQuickConnect && !handshakeResult.IsValid)
                {
                    Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, HttpStatusCode.SwitchingProtocols, "reconnect" + handshakeResult.FailureReason, trouterClient, handshakeResult.FailureDetail, "handshake", null);
                }
                timingDetails.Record("ValidateSig");
            }
            else
            {
                _logger.LogInformation(logCtx.SetEventType("OnHandshake - connect without previous signature"));
                handshakeResult.Fail("Missing", "");
            }

            bool isConnectRequest = handshakeResult.IsValid;
            _perfCounters.HandshakeRequestStarted(isConnectRequest);
            // Blocked or stopped services answer Unavailable before any throttling, allocation or
            // policy call is made.
            if (_config.BlockHandshakes || Stopped)
            {
                response.Unavailable();
                _perfCounters.HandshakeRequestThrottled(isConnectRequest);
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, Stopped ? "shutdown" : "configBlocked", trouterClient, null, "handshake", null);
                return;
            }

            // Drain
            if (isQuickConnect)
            {
                var drainUrl = _config.HandshakeRedirectHost;
                // IsRedirectNeeded may replace drainUrl through the ref argument. The redirect
                // keeps the original path and query, with any trailing slash trimmed from the host
                // part so the path is not doubled.
                if (Util.IsRedirectNeeded(_config.DrainConnectedBeforeTimestampMsec,
                                _config.DrainAllConnectionsHost,
                                ref drainUrl,
                                _config.HandshakeRedirectRegex,
                                userAgent))
                {
                    _logger.LogInformation(logCtx.SetEventType($"OnHandshake - redirect to '{drainUrl}'"));
                    response.Redirect(drainUrl.TrimEnd('/') + url.PathAndQuery);
                    _perfCounters.HandshakeRequestRedirected(isConnectRequest);
                    Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, "redirect", trouterClient, drainUrl, "handshake", null);
                    return;
                }
            }

            // Check Trouter-Client header
            if (isQuickConnect && !isValidTrouterClientHeader)
            {
                _logger.LogInformation(logCtx.SetEventType("OnHandshake - trouter-client header is invalid"));
                response.BadRequest();
                _perfCounters.HandshakeRequestDenied(isConnectRequest, handshakeStopwatch.Elapsed);
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, "invalidTCHeader", trouterClient, tcHeader, "handshake", null);
                return;
            }

            // Throttling
            if (!handshakeResult.IsValid || _config.ThrottleSignedHandshakes)
            {
                var isHealthy = _healthProbe?.IsReadyForNewConnection() ?? true;
                // The health probe is checked first, so an unhealthy node is reported as "health",
                // not "throttled", even though both answer Unavailable.
                if (!isHealthy || !_handshakeRateThrottler.IsAllow())
                {
                    _logger.LogInformation(logCtx.SetEventType("OnHandshake - throttle request"));
                    response.Unavailable();
                    _perfCounters.HandshakeRequestThrottled(isConnectRequest);
                    var value = isHealthy ? "throttled" : "health";
                    Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, value, trouterClient, null, "handshake", null);
                    return;
                }
            }

            long timeStampMsec = _config.DrainConnectedBeforeTimestampMsec;
            // A drain timestamp in the future rejects every handshake that reaches this point with
            // 503. The redirect check above only applies to quick connects, and only when a
            // redirect target is found.
            if (timeStampMsec > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                _logger.LogInformation(logCtx.SetEventType("OnHandshake - draining is enabled. Respond with 503"));
                response.Unavailable();
                _perfCounters.HandshakeRequestRedirected(isConnectRequest);
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, "drain", trouterClient, null, "handshake", null);
                return;
            }

            string epid = request.Query("epid");
            // Only an epid that is present can be rejected; a missing epid passes. IsValidEpid
            // allows up to 100 characters.
            if (epid != null && !IsValidEpid(epid))
            {
                response.BadRequest();
                var value = "tooLongEpid";
                _perfCounters.HandshakeRequestDenied(isConnectRequest, handshakeStopwatch.Elapsed);
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, value, trouterClient, null, "handshake", null);
                return;
            }

            timingDetails.Record("ParseHeader");

            if (isQuickConnect && !handshakeResult.IsValid)
            {
                // A quick connect without a valid signature asks the policy controller for sign
                // permission. On OK, a new connection is allocated and signed, and handshakeResult
                // is replaced with a valid one so the checks below treat the handshake like a
                // reconnect.
                var (statusCode, username, tenantId, enforceCae) = await _policyController.AuthorizeAsync(request, ccid, ActionType.Sign).ConfigureAwait(false);
                policyControllerUsername = username;
                policyControllerTenantId = tenantId;
                if (statusCode == HttpStatusCode.OK)
                {
                    Allocation allocation = await AllocateAsync(request.Uri.Host, ccid, policyControllerUsername, epid, policyControllerTenantId).ConfigureAwait(false);
                    if (allocation == null)
                    {
                        response.Unavailable();
                        _logger.LogError(logCtx.SetEventType("OnHandshake - allocation user store failure"));
                        _perfCounters.HandshakeRequestDenied(isConnectRequest, handshakeStopwatch.Elapsed);
                        Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, "allocationUserStoreFailure", trouterClient, null, "handshake", policyControllerUsername);
                        return;
                    }

                    removeAllocationUserOnFailure = true;
                    ccid = allocation.ConnectedClientID;
                    logCtx.ConnectedClientId = ccid;
                    logCtx.ConnectionId = allocation.ConnectionId;
                    isNewAllocation = true;
                    _allocationRequestMetric.Add(1, Version, nameof(OnHandshake), "NewAllocation");
                    timingDetails.Record("Allocate");
                    authAllocation = SignNewAllocation(allocation, enforceCae);
                    signature = authAllocation.SignatureData;
                    handshakeResult = new ServiceHandshakeResult(SignatureValidationResult.Valid);
                    timingDetails.Record("TPC");
                }
                else
                {
                    _logger.LogInformation(logCtx.SetEventType($"OnHandshake - unable to assign new connectionId with {statusCode}"));

                    // Unauthorized maps to Unauthorized. Forbidden and every other non-OK status
                    // are answered as Unavailable.
                    switch (statusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            response.Unauthorized();
                            break;
                        case HttpStatusCode.Forbidden:
                            response.Unavailable();
                            break;
                        default:
                            response.Unavailable();
                            break;
                    }

                    _perfCounters.HandshakeRequestDenied(isConnectRequest, handshakeStopwatch.Elapsed);
                    Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, "policyControllerRejected", trouterClient, null, "handshake", policyControllerUsername);
                    return;
                }
            }

            // Validate
            string connectionId = null;
            if (handshakeResult.IsValid)
            {
                (connectionId, usernameHash, connectedToWrongNode) = _tokenManager.ExtractId(signature?.SignedResource);
                logCtx.ConnectionId = connectionId;

                if (string.IsNullOrWhiteSpace(connectionId))
                {
                    handshakeResult.Fail("WrongInstance", "");
                    _logger.LogInformation(logCtx.SetEventType("OnHandshake - signature is invalid - WrongInstance"));
                }
                else if (request.Method.ToUpperInvariant() == "POST" && _socketDictionary.Find(connectionId) != null)
                {
                    handshakeResult.Fail("DuplicateOnPost", "");
                    _logger.LogInformation(logCtx.SetEventType("OnHandshake - request is invalid - DuplicateOnPost"));
                }
            }

            logCtx.ConnectionId = connectionId;
            logCtx.ConnectedClientId = ccid;

            // Every earlier signature failure that was not rejected on its own ends here with
            // Unauthorized, including a failed quick-connect reconnect whose new allocation did
            // not happen.
            if (!handshakeResult.IsValid)
            {
                response.Unauthorized();
                logCtx.AddInfo("new={0};handshakeStopwatch={1};sigError={2};detail={3};request={4}",
                               isNewAllocation,
                               handshakeStopwatch.Elapsed.TotalMilliseconds.ToString(CultureInfo.InvariantCulture),
                               handshakeResult.FailureReason,
                               handshakeResult.FailureDetail,
                               request.ToDebugString());
                _logger.LogInformation(logCtx.SetEventType("Authorization failed"));
                _perfCounters.HandshakeRequestDenied(isConnectRequest, handshakeStopwatch.Elapsed);
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, $"signature{handshakeResult.FailureReason}", trouterClient, handshakeResult.FailureDetail, "handshake", null);
                return;
            }

            if (usernameHash == null)
            {
                _logger.LogInformation(logCtx.SetEventType("OnHandshake - No username in signature"));
            }

            _logger.LogInformation(logCtx.SetEventType($"OnHandshake - Authorization OK. new={isNewAllocation};isValid={handshakeResult.IsValid};handshakeStopwatch={handshakeStopwatch.Elapsed.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)};SignedExpiry={signature?.SignedExpiryUnixTimestamp}"));
            timingDetails.Record("ValidateSig");

            if (connectedToWrongNode)
            {
                _metrics.ConnectWrongNodeMetric();
            }

            try
            {
                // The extension holds all per-connection state that the socket callbacks and
                // Forward read later. It is attached to the socket only after every field is
                // filled in.
                SocketExtension ext = new SocketExtension(_config);
                ext.ConnectionId = connectionId;
                ext.ConnectedClientID = ccid;
                ext.UpstreamClientTimeout = _config.ForwardingTimeout;
                ext.ServiceVersion = Version;
                ext.ShortUserAgent = shortUserAgent;
                ext.EntryPointType = request.Uri.Host;
                ext.ClientHeader = trouterClient;
                ext.IPAddress = request.RemoteIpAddress;
                ext.IsIpv6 = request.IsRemoteIpV6;
                // Null or missing signature timestamps are passed straight to the converter. The
                // allocation time and expiry therefore depend on how it treats those inputs.
                ext.AllocationTime = TrouterDateTimeUtil.ToDateTime(signature?.SignedStartUnixTimestamp);
                ext.SignatureExpiryDate = TrouterDateTimeUtil.ToDateTime(signature?.SignedExpiryUnixTimestamp);
                ext.ConnectionStopwatch = handshakeStopwatch;
                ext.IsExpirationWarningSent = false;
                ext.IsQuickConnect = isQuickConnect;
                ext.UnverifiedTenantId = request.UnverifiedTenantId();
                ext.ConnectedToWrongNode = connectedToWrongNode;
                ext.UsernameHash = usernameHash;
                ext.EndpointID = string.IsNullOrEmpty(epid) ? null : epid;
                ext.DebuggingTimingDetails = timingDetails;
                if (isQuickConnect)
                {
                    // Only quick connects carry the allocation, so OnSocketConnect can send it to
                    // the client in the connected event and then clear it.
                    ext.ProxiedAllocation = authAllocation;
                }
                ext.ClientCorrelationID = clientCorrelationID;
                ext.ConnectionAttempt = connectionAttempt;

                socket.Extension = ext;
                // The callbacks are wired here, so every later socket event is routed into this
                // service's virtual handlers.
                socket.OnConnected = OnSocketConnect;
                socket.OnDisconnected = OnSocketDisconnect;
                socket.OnMessage = OnSocketMessage;
                socket.OnRawData = OnSocketRawData;
                socket.OnEvent = OnSocketEvent;
                socket.OnTerminated = OnSocketTerminate;
                socket.ConnectTimeout = _config.ConnectTimeout;
                socket.MemoryScrub = _config.WebSocketMemoryScrub;
                socket.BufferPooling = _config.WebSocketBufferPooling;
                socket.LongPollDuration = _config.LongPollDuration;
                socket.TransmitTimeout = _config.TransmitTimeout;
                ConfigureSocketOnSuccessfulHandshake(socket, request);

                timingDetails.Record("SetupSocket");

                IClientFilter.ClientInfo clientInfo = null;
                // A user activity reporter needs both an epid and the allocation user store. The
                // username comes from the policy controller when it was called during this
                // handshake; otherwise it is read from the store by connection id.
                if (!string.IsNullOrEmpty(ext.EndpointID) && _config.EnableAllocationUserStore)
                {
                    AllocationUser allocationUser;
                    if (!string.IsNullOrEmpty(policyControllerUsername))
                    {
                        allocationUser = new AllocationUser(policyControllerUsername, epid, policyControllerTenantId);
                    }
                    else
                    {
                        if (Version == "v3")
                        {
                            _logger.LogWarning(logCtx.SetEventType("OnHandshake: username empty. Retrieving allocation data from store."));
                        }

                        allocationUser = await _allocationUserStore.RetrieveUserForConnection(connectionId, new SendGetMappingTelemetry(_metrics.GetUsernameByConnectionIdMetric)).ConfigureAwait(false);
                    }

                    // With the store enabled and an epid present, a missing user fails the whole
                    // handshake with Unavailable, even though the signature was valid.
                    if (allocationUser == null)
                    {
                        _logger.LogWarning(logCtx.SetEventType("OnHandshake: UserActivityReporter not created- allocationUser empty. OnHandshake will fail."));
                        response.Unavailable();
                        _perfCounters.HandshakeRequestDenied(isConnectRequest, handshakeStopwatch.Elapsed);
                        Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, response.StatusCode, "allocationUserMissing", trouterClient, null, "handshake", null);
                        return;
                    }

                    // A reconnect that has no rebuilt allocation gets the same secure forwarding
                    // URL that FillAllocation would build.
                    string secureUrl = authAllocation?.Allocation?.SecureUrl ?? $"https://{_config.ForwarderCName}:{_config.PortForwarder}/{ForwardingPath(connectionId)}";
                    clientInfo = new IClientFilter.ClientInfo
                    {
                        ProductContext = _productContextResolver.ResolveForUserAndPlatform(allocationUser.Username, trouterClient?.Platform),
                        ServiceVersion = ext.ServiceVersion,
                        PlatformId = trouterClient?.Platform ?? string.Empty,
                        AppName = trouterClient?.UserApplication ?? string.Empty
                    };
                    ext.UserActivityReporter = UserActivityReporter.CreateDefaultUserActivityReporter(
                        allocationUser.Username,
                        ext.EndpointID,
                        allocationUser.TenantId,
                        connectionId,
                        secureUrl,
                        _environmentInfo.InstanceId,
                        clientInfo,
                        _uarForwarderClientFilter,
                        _uarCnsClientFilter,
                        _requestSender,
                        _httpClient,
                        _config,
                        _loggerFactory,
                        _metrics,
                        _memoryStreamFactory,
                        DateTimeOffset.UtcNow);
                    ext.Username = allocationUser.Username;
                }
                else if (string.IsNullOrEmpty(ext.EndpointID))
                {
                    _logger.LogInformation(logCtx.SetEventType("OnHandshake: UserActivityReporter not created - EndpointID empty"));
                }

                // Optional factory. When none is configured, the extension has no authorization
                // validator.
                ext.SocketAuthorizationValidator = _socketAuthorizationValidatorFactory?.CreateSocketAuthorizationValidator(socket, clientInfo, logCtx, request);

                string userActivity = request.Query("userActivity");
                if (!string.IsNullOrEmpty(userActivity))
                {
                    // The query value is wrapped in brackets to form a JSON-style array, the same
                    // shape that user.activity socket events carry.
                    TryReportUserActivity(logCtx, socket, "[" + userActivity + "]", nameof(OnHandshake));
                }

                timingDetails.Record("UserActivity");
                response.Authorized();
                _perfCounters.HandshakeRequestAccepted(isConnectRequest, handshakeStopwatch.Elapsed);

                // With long polling requested, a quick connect that arrived on a host different
                // from its allocation's SocketIO host has its connection closed after the
                // response.
                if (isQuickConnect && request.Query("lp") == "1")
                {
                    string socketIOUrl = authAllocation?.Allocation?.SocketIOUrl;
                    if (socketIOUrl != null && !string.Equals(request.Uri.Host, new Uri(socketIOUrl).Host, StringComparison.Ordinal))
                    {
                        response.ConnectionClose = true;
                    }
                }

                // Reached only when setup succeeded, so the finally block keeps the stored
                // allocation user.
                removeAllocationUserOnFailure = false;
            }
            finally
            {
                if (removeAllocationUserOnFailure)
                {
                    // The removal runs in the background and the handshake does not wait for it.
                    // Failures are handled by ContinueAsynchronously.
                    _allocationUserStore.RemoveUserForConnection(connectionId, new SendUpdateMappingTelemetry(_metrics.MappingOperationMetric)).ContinueAsynchronously(_logger);
                }
            }
        }

        /// <summary>
        /// Only v3 checks authorization, and it always returns true unless
        /// EnforceSkypetokenValidityOnV3Handshake is set. Otherwise a policy rejection or a
        /// username hash mismatch is only logged as a warning, and the handshake proceeds with
        /// whatever username and tenant came back.
        /// </summary>
        private async Task<(bool, string, string)> IsValidAuthForConnection(string connectionId, byte[] usernameHash, string version, IHandshakeRequest request, string ccid, TrouterClientHeader tc)
        {
            if (version != "v3")
            {
                return (true, null, null);
            }

            string rejectReason = null;

            var (statusCode, username, tenantId, _) = await _policyController.AuthorizeAsync(request, ccid, ActionType.Connect).ConfigureAwait(false);

            if (statusCode != HttpStatusCode.OK || username == null)
            {
                rejectReason = "Policy Controller rejected";
            }
            else if (usernameHash != null && !SecurityExtensions.SequenceConstTimeEqual(usernameHash, Sha256Creator.Create(username)))
            {
                rejectReason = "Connection hijacking detected";
            }

            if (rejectReason != null)
            {
                if (_config.EnforceSkypetokenValidityOnV3Handshake)
                {
                    return (false, null, null);
                }

                _clientUnauthorizedConnectionWarningLogger.ClientUnauthorizedConnectionWarning(_redactorProvider, connectionId, version, username, tenantId, rejectReason, tc);
            }

            return (true, username, tenantId);
        }

        /// <summary>
        /// Returns an allocation only for a present, valid signature whose signed resource yields a
        /// connection id on this instance. Any other case returns null, and the caller then
        /// allocates a new connection.
        /// </summary>
        private AuthAllocation TryGetAuthAllocationFromRequest(IHandshakeRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Query("sig")))
            {
                return null;
            }

            string signature = request.Query("sig");
            SignatureData signatureData = ExtractSignatureDataFromRequest(request);
            var validationResult = request.SignatureValidationResult ?? _notary.Validate(signatureData, signature, NotarizedPermission.Connect, m_socketMaintainer.WarningInterval);
            if (!validationResult.IsValid)
            {
                return null;
            }

            string connectionId = _tokenManager.ExtractId(signatureData.SignedResource).Item1;
            if (connectionId == null)
            {
                return null;
            }

            string ccid = request.Query("ccid");
            return RecreateAllocationUsingValidSignature(request.Uri.Host, signature, signatureData, connectionId, ccid);
        }

        /// <summary>
        /// Hands out a connection allocation without opening a socket. It reuses a valid signature
        /// when the request has one; otherwise it asks the policy controller for sign permission,
        /// checks the epid, allocates and signs. Failures come back as a status code, not as an
        /// exception.
        /// </summary>
        public async Task<AuthAndAllocateResult> AuthAndAllocate(IHandshakeRequest request)
        {
            var handshakeStopwatch = Stopwatch.StartNew();
            AuthAllocation authAllocation = TryGetAuthAllocationFromRequest(request);
            if (authAllocation != null)
            {
                _logger.LogInformation("Retrieved Allocation from existing connection / valid signature ConnectionId={cid}, ccid={ccid}", authAllocation.Allocation.ConnectionId, authAllocation.Allocation.ConnectedClientID);
                _allocationRequestMetric.Add(1, Version, nameof(AuthAndAllocate), "Reused");
                return new AuthAndAllocateResult(authAllocation);
            }

            var ccid = request.Query("ccid");
            var (responseCode, username, tenantId, enforceCae) = await _policyController.AuthorizeAsync(request, ccid, ActionType.Sign).ConfigureAwait(false);
            if (responseCode != HttpStatusCode.OK)
            {
                _logger.LogDebug("AuthAndAllocate - policyControllerRejected with {responseCode}", responseCode);
                _perfCounters.HandshakeRequestDenied(false, handshakeStopwatch.Elapsed);
                // Any rejection other than Forbidden or Unauthorized is reported and returned as
                // ServiceUnavailable.
                var loggedValue = responseCode switch
                {
                    HttpStatusCode.Forbidden => HttpStatusCode.Forbidden,
                    HttpStatusCode.Unauthorized => HttpStatusCode.Unauthorized,
                    _ => HttpStatusCode.ServiceUnavailable
                };

                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, loggedValue, "policyControllerRejected", null, null, "handshake", username);
                return new AuthAndAllocateResult(loggedValue);
            }

            string epid = request.Query("epid");
            if (epid != null && !IsValidEpid(epid))
            {
                _logger.LogWarning("AuthAndAllocate - too long epid");
                const string value = "tooLongEpid";
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, HttpStatusCode.BadRequest, value, null, null, "handshake", username);
                return new AuthAndAllocateResult(HttpStatusCode.BadRequest);
            }

            Allocation allocation = await AllocateAsync(request.Uri.Host, ccid, username, epid, tenantId).ConfigureAwait(false);
            if (allocation == null)
            {
                _logger.LogError("AuthAndAllocate - allocation user store failure");
                Util.SendFailedConnectionAttempt(_failedConnectionAttemptMetric, _bigDataClient, request, ccid, Version, HttpStatusCode.ServiceUnavailable, "allocationUserStoreFailure", null, null, "handshake", username);
                return new AuthAndAllocateResult(HttpStatusCode.ServiceUnavailable);
            }

            _logger.LogInformation("Created new Allocation / connection ConnectionId={cid}, ccid={ccid}", allocation.ConnectionId, allocation.ConnectedClientID);
            _allocationRequestMetric.Add(1, Version, nameof(AuthAndAllocate), "NewAllocation");
            return new AuthAndAllocateResult(SignNewAllocation(allocation, enforceCae));
        }


        private static bool IsValidEpid(string epid)
        {
            // A null epid compares as false, so it counts as invalid. Callers only invoke this
            // after checking for null, so a missing epid is still accepted.
            return epid?.Length <= 100;
        }


        /// <summary>
        /// Signs a fresh allocation with a start time backdated by _timeMarginInS and a randomized
        /// expiry. The TTL returned to the client equals the number of seconds until that expiry.
        /// </summary>
        private AuthAllocation SignNewAllocation(Allocation allocation, bool enforceCae)
        {
            DateTime utcNow = DateTime.UtcNow;

            // The expiry falls in the last tenth of SignatureTtl; the upper bound of Next is
            // exclusive. For a 86400 second TTL it is between 77760 and 86399 seconds, so
            // signatures issued together do not all expire at the same moment.
            int messageSigExpirationSec = ThreadLocalRandom.Instance.Next((int)(SignatureTtl.TotalSeconds * 0.9), (int)(SignatureTtl.TotalSeconds));

            SignatureData signatureData = new SignatureData()
            {
                SignedResource = allocation.SignedResource,
                SignedStartUnixTimestamp = TrouterDateTimeUtil.ToUnixTimestamp(utcNow.AddSeconds(-_timeMarginInS)),
                SignedExpiryUnixTimestamp = TrouterDateTimeUtil.ToUnixTimestamp(utcNow.AddSeconds(messageSigExpirationSec)),
                SignedPermissions = $"{NotarizedPermission.Connect}".ToLowerInvariant(),
                SignedContinuousAccessEvaluation = enforceCae && Version != "v4" && _config is { IssueCaeEnabledSignaturesForAadTokens: true }
            };

            return new AuthAllocation
            {
                ApiVersion = Version,
                Allocation = allocation,
                SignatureData = signatureData,
                TTL = messageSigExpirationSec,
                Signature = _notary.Sign(signatureData)
            };
        }

        /// <summary>
        /// Keeps the client's original signature and signature data. The TTL is computed from the
        /// signed expiry minus the current time, truncated to whole seconds.
        /// </summary>
        private AuthAllocation RecreateAllocationUsingValidSignature(string requestHostName, string signature, SignatureData sigData, string connectionId, string ccid)
        {
            return new AuthAllocation
            {
                ApiVersion = Version,
                Allocation = FillAllocation(requestHostName, ccid, connectionId, sigData.SignedResource),
                SignatureData = sigData,
                Signature = signature,
                TTL = (int)(TrouterDateTimeUtil.UnixTimestampToDateTime(sigData.SignedExpiryUnixTimestamp) - DateTime.UtcNow).TotalSeconds
            };
        }

        /// <summary>
        /// Called by Socket.IO when a socket connects (completes handshake request).
        /// </summary>
        /// <param name="s">The connecting socket</param>
        protected virtual void OnSocketConnect(ISocket s)
        {
            // Runs once the handshake completes. It creates the disconnect token that Forward
            // links to, computes the expiry, tells the client it is connected, registers the
            // socket, disconnects any older socket with the same id, and then starts message store
            // processing and mapping updates in the background.
            LogContext logCtx = new LogContext(s, Version);
            SocketExtension ext = (SocketExtension)s.Extension;
            if (ext == null)
            {
                _logger.LogWarning(logCtx.SetEventType("OnSocketConnect - socket has no extension object (socket id, state, transporttype, disconnectreason)"));
                return;
            }

            logCtx.SetSocketExtension(ext);
            ext.DebuggingTimingDetails?.Record("CallOnConnect");
            // Must be set before the socket is registered: Forward links to this token and
            // OnSocketDisconnect cancels it.
            ext.DisconnectionCancellationSource = new CancellationTokenSource();
            InduceGc();
            if (s is Socket classSocket)
            {
                Interlocked.Increment(ref classSocket.NumberOfConnectsDisconnectsCounter);
            }
            _perfCounters.SocketConnected(s.TransportType, Version, ext.ConnectionStopwatch.Elapsed, ext.ConnectedToWrongNode);
            _bigDataClient.SendConnectEvent(s);
            DateTimeOffset utcNow = Clock.UtcNow;

            // The connection lives until the signature expires or MaxConnectionLifespan elapses,
            // whichever comes first. With the expiry 10 minutes away and a 60 minute lifespan,
            // periodMs is 600000.
            double periodMs = Math.Min((ext.SignatureExpiryDate - utcNow).TotalMilliseconds,
                _config.MaxConnectionLifespan.TotalMilliseconds);

            if (periodMs <= 0)
            {
                _logger.LogInformation(
                    logCtx.SetEventType($"OnSocketConnect - Non-positive expiry for socket {(int)periodMs}"));
                // An already-expired signature still gets a 1 ms lifetime instead of zero or a
                // negative one, so the expiration time is set just after now.
                periodMs = 1;
            }

            ext.ExpirationTime = (utcNow + TimeSpan.FromMilliseconds(periodMs)).DateTime;
            // The value is milliseconds times 1000 plus a 0-999 suffix. The uint cast keeps the
            // suffix non-negative even after the shared counter wraps past int.MaxValue. For 1000
            // ms and a counter of 1042, it is 1000042.
            ext.ConnectedTimestamp = (utcNow.ToUnixTimeMilliseconds() * 1000) + ((uint)Interlocked.Increment(ref _connectedTimestampFudge)) % 1000;
            _logger.LogInformation(
                logCtx.SetEventType($"OnSocketConnect - New connection, ConnectedTimestamp={ext.ConnectedTimestamp}, ExpirationTime={ext.ExpirationTime:yyyy-MM-dd HH:mm:ss}"));

            if (ext.IsQuickConnect)
            {
                s.SendEventConnected(_config.PortSsl, ext.ProxiedAllocation, ext.ConnectionStopwatch.Elapsed, ext.EndpointID, ext.ClientCorrelationID);
                // The allocation is sent once and then dropped, so the extension does not keep it
                // for the life of the connection.
                ext.ProxiedAllocation = null;
            }
            else if (Version == "v4")
            {
                // v4 sockets that connected without quick connect get a short event carrying only
                // the remaining signature seconds and the elapsed handshake time.
                s.SendEventConnectedShort((int)(ext.SignatureExpiryDate - DateTime.UtcNow).TotalSeconds, ext.ConnectionStopwatch.Elapsed);
            }

            // Register returns the socket that previously held this connection id, if any. The
            // newest socket always wins, and the older one is marked Duplicate before it is
            // disconnected.
            ISocket dupSocket = _socketDictionary.Register(ext.ConnectionId, s);

            if (dupSocket != null)
            {
                LogContext logCtx2 = new LogContext(dupSocket, Version);
                logCtx2.ConnectionId = ext.ConnectionId;
                if (dupSocket.Extension is SocketExtension dupExt)
                {
                    dupExt.ServerInitiatedDisconnectReason = ServerInitiatedDisconnectReason.Duplicate;
                    logCtx2.SetSocketExtension(dupExt);
                    _logger.LogInformation(logCtx2.SetEventType($"OnSocketConnect - Disconnecting duplicate socket. ServerInitiatedDisconnectReason={dupExt.ServerInitiatedDisconnectReason}"));
                }
                else
                {
                    _logger.LogInformation(logCtx2.SetEventType("OnSocketConnect - Disconnecting duplicate socket with no extension"));
                }

                // Run on the thread pool so the older socket's disconnect, and its
                // OnSocketDisconnect callback, do not run inside this connect handler.
                Task.Run(() => dupSocket.Disconnect(true));
            }

            if (ext.DebuggingTimingDetails != null && ext.ConnectionStopwatch.Elapsed > TimeSpan.FromSeconds(5))
            {
                ext.DebuggingTimingDetails.Record("OnConnectImpl");
                _logger.LogInformation(
                    logCtx.SetEventType($"OnSocketConnect - SlowConnection. msPerStep={ext.DebuggingTimingDetails}"));
            }

            // The timing details are cleared after the slow-connection check, so they are logged
            // at most once per connection.
            ext.DebuggingTimingDetails = null;

            UseMessageStoreAndUpdateMappingAsync(s, logCtx, ext).ContinueAsynchronously(_logger);
        }

        /// <summary>
        /// Processes the message store for the connection, then, if this service has a con mapping updater, stores the mapping for the webSocket.
        /// </summary>
        private async Task UseMessageStoreAndUpdateMappingAsync(ISocket s, LogContext logCtx, SocketExtension ext)
        {
            // Message store work finishes before the mapping is stored. The socket state is
            // checked only after that await, so a socket that dropped meanwhile gets no mapping.
            if (_messageStoreProcessor != null)
            {
                await ProcessMessageStoreForSocket(s, ext.ConnectionId).ConfigureAwait(false);
            }

            if (_conMappingUpdater != null)
            {
                if (s.State != SocketState.Connected)
                {
                    _logger.LogInformation(logCtx.SetEventType($"Skipped storing mapping for connection {ext.ConnectionId} in state {s.State}"));
                    return;
                }

                var storeMappingResult = await _conMappingUpdater.StoreMappingAsync(ext.ConnectionId, ext.ConnectedTimestamp.ToString(), ext.UsernameHash, ext.EndpointID, new SendUpdateMappingTelemetry(_metrics.MappingOperationMetric)).ConfigureAwait(false);
                if (!storeMappingResult)
                {
                    // When the mapping cannot be stored, the socket is disconnected rather than
                    // left connected without a mapping.
                    _logger.LogError(logCtx.SetEventType($"Disconnecting socket for connection {ext.ConnectionId} because failed to update mapping"));
                    s.Disconnect(false);
                }
            }
        }

        /// <summary>
        /// Processes dropped indicators in MessageStore for the connection and schedules the MessageStore processing.
        /// </summary>
        private async Task ProcessMessageStoreForSocket(ISocket s, string connectionId)
        {
            // Dropped indicators are processed before the timer starts the regular processing and
            // schedules its retries for this connection.
            await _messageStoreProcessor.ProcessDroppedIndicatorsAsync(s, connectionId).ConfigureAwait(false);
            await _messageStoreTimer.StartProcessAsyncAndScheduleNRetries(s, connectionId).ConfigureAwait(false);
        }

        /// <summary>
        /// Called by Socket.IO when a socket disconnects.
        /// </summary>
        /// <param name="s">The disconnecting socket</param>
        protected virtual void OnSocketDisconnect(ISocket s)
        {
            // Reports and cleans up a closed socket. It cancels pending Forward calls on this
            // connection, records metrics, unregisters the socket if it is still registered,
            // removes the mapping, and cancels message store retries only when this socket was the
            // registered one.
            LogContext logCtx = new LogContext(s, Version);
            SocketExtension ext = (SocketExtension)s.Extension;
            if (ext == null)
            {
                _logger.LogWarning(logCtx.SetEventType($"OnSocketDisconnect - Socket has no extension object"));
                return;
            }
            // A server-set reason takes precedence over the socket's own disconnect reason.
            // default(ServerInitiatedDisconnectReason) means none was set.
            string reason = ext.ServerInitiatedDisconnectReason != default(ServerInitiatedDisconnectReason) ? ext.ServerInitiatedDisconnectReason.ToInvariantString() : s.DisconnectReason.ToInvariantString();
            logCtx.SetSocketExtension(ext);
            _logger.LogInformation(logCtx.SetEventType($"OnSocketDisconnect - reason={reason}"));

            bool duplicate = ext.ServerInitiatedDisconnectReason == ServerInitiatedDisconnectReason.Duplicate || s.DisconnectReason == SocketDisconnectReason.Duplicate;

            // A socket replaced by a newer connection does not report a disconnect to user
            // activity, because the connection id lives on in the new socket.
            if (!duplicate)
            {
                var userActivityReporter = ext.UserActivityReporter;
                userActivityReporter?.ReportDisconnect(s.LastDataReceiveTimestamp, nameof(OnSocketDisconnect)).ContinueAsynchronously(_logger);
            }

            // Any Forward still awaiting a reply on this socket sees cancellation with this source
            // set, and answers 404 instead of 504.
            ext.DisconnectionCancellationSource.Cancel();

            _perfCounters.SocketDisconnected(s.TransportType, reason, Version, ext.ConnectedToWrongNode);
            _metrics.SendDisconnectEvent(ext.ConnectionStopwatch.Elapsed, reason, Util.GetTrouterClientType(ext.ClientHeader), Version, s.TransportType, ext.EntryPointType);
            if (s is Socket classSocket)
            {
                Interlocked.Decrement(ref classSocket.NumberOfConnectsDisconnectsCounter);
                if (classSocket.NumberOfConnectsDisconnectsCounter < 0)
                {
                    _logger.LogError(logCtx.SetEventType($"OnSocketDisconnect - WI:#2790920 - Socket disconnected more times than connected {classSocket.NumberOfConnectsDisconnectsCounter}"));
                }
            }
            _bigDataClient.SendDisconnectEvent(s);

            // TryUnregister is passed this socket, so a duplicate that was already replaced does
            // not remove its replacement's entry.
            bool unregistered = _socketDictionary.TryUnregister(ext.ConnectionId, s);

            // An error is logged only when nothing is registered for the id, this socket was not
            // removed, and it was not a duplicate.
            if (!unregistered && _socketDictionary.Find(ext.ConnectionId) == null && !duplicate)
            {
                _logger.LogError(logCtx.SetEventType($"OnSocketDisconnect - Disconnected unlisted socket!"));
            }

            if (_conMappingUpdater != null)
            {
                // The mapping is removed with this socket's own ConnectedTimestamp, so the removal
                // identifies this connection's entry by its timestamp.
                RemoveConnectionMappingAsync(ext).ContinueAsynchronously(_logger);
            }

            if (unregistered && _messageStoreTimer != null)
            {
                _messageStoreTimer.CancelRetriesAndClearObservationFlags(ext.ConnectionId).ContinueAsynchronously(_logger);
            }
        }

        private async Task RemoveConnectionMappingAsync(SocketExtension ext)
        {
            await _conMappingUpdater.RemoveMappingAsync(ext.ConnectionId, ext.ConnectedTimestamp.ToString(), ext.EndpointID, new SendUpdateMappingTelemetry(_metrics.MappingOperationMetric)).ConfigureAwait(false);
        }

        /// <summary>
        /// Called by Socket.IO when a socket is terminated for any reason.
        /// </summary>
        /// <param name="s">The terminating socket</param>
        protected virtual void OnSocketTerminate(ISocket s)
        {
            // Clearing the extension makes later callbacks for this socket hit their no-extension
            // early returns, and lets the per-connection state be collected.
            s.Extension = null;
            InduceGc();
        }

        /// <summary>
        /// Converts UpstreamResponse to TrouterResponse.
        /// </summary>
        /// <param name="id">RequestId.</param>
        /// <param name="deliveryId">DeliveryId.</param>
        /// <param name="upstreamID">UpstreamID.</param>
        /// <param name="response">UpstreamResponse.</param>
        /// <returns>TrouterResponse.</returns>
        public TrouterResponse UpstreamResponseToTrouterResponse(int id, string deliveryId,
                                                                        string upstreamID,
                                                                        UpstreamResponse response)
        {
            // PrepareToSend can throw on a malformed reply. In that case the response is replaced
            // by an empty 502 marked as server-generated, and the headers the client sent are
            // discarded.
            try
            {
                response.PrepareToSend();
            }
            catch (Exception e)
            {
                _logger.LogInformation(
                    "Invalid response received from upstream client {upstreamId}:\r\n{exception}",
                    upstreamID, e);
                response.Status = 502;
                response.Headers.Clear();
                response.Headers["Trouter-Responder"] = "Server";
                response.Headers["Client"] = "false";
                response.Body = string.Empty;
            }

            _logger.LogInformation(
                "Received response from client for request {id} for connectionId {upstreamId} with status code {status}",
                id, upstreamID, response.Status);

            return new TrouterResponse
            {
                RequestId = id,
                DeliveryId = deliveryId,
                StatusCode = response.Status,
                ResponseBody = Encoding.UTF8.GetBytes(response.Body),
                Headers = response.Headers
            };
        }

        /// <summary>
        /// Send unexpected response from client to the forwarder.
        /// </summary>
        /// <param name="upstreamID">UpstreamID.</param>
        /// <param name="response">UpstreamResponse.</param>
        /// <param name="type">UnexpectedResponseType.</param>
        /// <param name="trouterRequestHeader">TrouterRequestHeader.</param>
        public async Task SendUnexpectedResponseAsync(string upstreamID,
                                                            UpstreamResponse response,
                                                            UnexpectedResponseType type,
                                                            TrouterRequestHeader trouterRequestHeader)
        {
            // Only two kinds are sent: duplicate replies go to /v1/response and message store
            // replies to /v1/mstore_response. Any other value throws ArgumentOutOfRangeException.
            string forwarderPath;
            switch (type)
            {
                case UnexpectedResponseType.Duplicate:
                    forwarderPath = "/v1/response";
                    break;
                case UnexpectedResponseType.MessageStore:
                    forwarderPath = "/v1/mstore_response";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }

            Uri forwarderUri = null;
            // When no valid tunnel URI can be built from the header's source address and port, the
            // reply is logged and dropped.
            if (!_sourceAddressValidator.TryGetValidTunnelUri(trouterRequestHeader, forwarderPath, ref forwarderUri))
            {
                _logger.LogWarning("Cannot create valid Forwarder URI: trouterRequestHeader.SourceAddress: {Address} | Port: {Port}", trouterRequestHeader.SourceAddress, trouterRequestHeader.Port);
                return;
            }

            int responseId = response.RequestID.Id;

            TrouterResponse trouterResponse = UpstreamResponseToTrouterResponse(
                                                responseId,
                                                trouterRequestHeader.DeliveryId,
                                                upstreamID,
                                                response);

            // The response travels as the body of a POST with a 3 second request TTL. The metric
            // callback reads the request's stopwatch after sending.
            var wrapperRequest =
                new TrouterRequestContext(_loggerFactory)
                {
                    ConnectionId = upstreamID,
                    HttpMethod = "POST",
                    PathAndQuery = forwarderUri.PathAndQuery,
                    RequestBody = trouterResponse.Serialize(),
                    RequestTtl = TimeSpan.FromSeconds(3)
                };

            RequestParameters requestParameters = new RequestParameters
            {
                AfterSending = (requestId, status, attemptNum) => _metrics.SendUnexpectedResponseMetric(wrapperRequest.RequestStopwatch.ElapsedMilliseconds, type.ToInvariantString())
            };

            await _requestSender.SendDirectlyAsync(forwarderUri,
                                                   wrapperRequest,
                                                   requestParameters,
                                                   CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Called by Socket.IO when a socket message has arrived.
        /// </summary>
        /// <param name="s">The socket with incoming message.</param>
        /// <param name="body">The message body.</param>
        /// <param name="details">Request details for MStore (e.g. block storage/forwarding).</param>
        protected virtual void OnSocketMessage(ISocket s, string body, RequestDetails details = null)
        {
            // Handles a reply arriving on a socket. A reply that matches a pending Forward
            // completes it; any other reply is post-processed and sent back to the forwarder in
            // the background as an unexpected response, with its message store entry deleted when
            // a message store was used.
            _logger.LogDebug("OnSocketMessage - Socket received message: {SecretId} {Length} chars", s.SecretId.ScrubSocketSecretId(), body?.Length);
            if (!(s.Extension is SocketExtension ext))
            {
                _logger.LogWarning("OnSocketMessage - Socket has no extension object OnSocketMessage {SecretId}", s.SecretId.ScrubSocketSecretId());
                _metrics.SendInvalidResponseIgnoredMetric("no socket extension");
                return;
            }
            // A socket whose extension was created by another version's handler is ignored here,
            // and the skipped reply is counted in a metric.
            if (ext.ServiceVersion != Version)
            {
                _logger.LogWarning("OnSocketMessage - Ignoring {ServiceVersion} request in {Version} handler. Check version of trouterclient.js.", ext.ServiceVersion, Version);
                _metrics.SendInvalidResponseIgnoredMetric("version mismatch");
                return;
            }
            LogContext logCtx = new LogContext(s, Version);
            logCtx.SetSocketExtension(ext);

            UpstreamResponse upResponse;
            try
            {
                upResponse = UpstreamResponse.FromJsonString(body);
            }
            catch (Exception)
            {
                _metrics.SendInvalidResponseIgnoredMetric("parse exception");
                // The metric is recorded and the parse exception is rethrown to the caller. Only a
                // null parse result is handled locally.
                throw;
            }

            if (upResponse == null)
            {
                _logger.LogWarning(logCtx.SetEventType("OnSocketMessage - Unable to parse upstream response body: " + (body == null ? "null" : $"{body.Length} chars")));
                _metrics.SendInvalidResponseIgnoredMetric("parse error");
                return;
            }

            if (!upResponse.Headers.ContainsKey("trouter-request"))
            {
                _logger.LogWarning(logCtx.SetEventType("OnSocketMessage - trouter-request header is missed in response"));
            }

            _perfCounters.ForwardingResponse();
            string upstreamClientRequestID = CalculateRequestID(ext.ServiceVersion, ext.ConnectionId, upResponse.RequestID.Id);
            logCtx.RequestId = upstreamClientRequestID;
            // The key is built exactly as in Forward. A successful TrySetResponse hands the reply
            // to the waiting Forward call, which does its own post-processing.
            if (_notifiers.TrySetResponse(upstreamClientRequestID, upResponse, details))
            {
                return;
            }

            // Post-processing runs synchronously, before the background task, so the metric at the
            // end sees the final GeneratedBy value.
            PostProcessResponse(upResponse, logCtx);

            Task.Run(async () =>
            {
                // Without a parseable trouter-request header the reply cannot be routed, so it is
                // dropped with a warning.
                var th = TrouterRequestHeader.Parse(upResponse.Headers.GetValueOrDefault("trouter-request"));
                if (th == null)
                {
                    _logger.LogWarning(logCtx.SetEventType($"Unable find header {"trouter-request"} in unexpected response with status code {upResponse.Status}. Can't route response properly - drop it"));
                    return;
                }
                logCtx.DeliveryId = th.DeliveryId;
                var responseType = th.IsMstoreUsed
                    ? UnexpectedResponseType.MessageStore
                    : UnexpectedResponseType.Duplicate;
                _logger.LogInformation(logCtx.SetEventType($"OnSocketMessage - Received unexpected response with status code {upResponse.Status}. Type is {responseType}"));
                // Message store replies also delete the stored request by connection id, request
                // id, flow tag and sequence number, before the reply is sent to the forwarder.
                if (th.IsMstoreUsed)
                {
                    if (_messageStoreProcessor != null)
                    {
                        _metrics.SendMessageStoreResponseViaMessageStoreMetric(th.FlowTag);
                        _messageStoreProcessor.DeleteRequestAsync(ext.ConnectionId, upResponse.RequestID.Id, th.FlowTag, th.SequenceNumber).ContinueAsynchronously(_logger);
                    }
                }

                await SendUnexpectedResponseAsync(ext.ConnectionId, upResponse, responseType, th).
                    ConfigureAwait(false);

                _bigDataClient.SendUnexpectedResponseEvent(upResponse, s, details, responseType);
            }).ContinueAsynchronously(_logger);

            // Unexpected replies are recorded as forward events with zero duration, since no
            // Forward call was timing them.
            _metrics.SendForwardEvent(TimeSpan.Zero, upResponse.Status, upResponse.GeneratedBy, Util.GetTrouterClientType(ext.ClientHeader), Version, s.TransportType, ext.EntryPointType, ext.ConnectedToWrongNode, TrouterRequestSource.DirectForwarderRequest);
        }

        /// <summary>
        /// Called by Socket.IO when a socket raw data has arrived.
        /// </summary>
        /// <param name="socket">The socket that has raw data.</param>
        /// <param name="data">The data.</param>
        /// <returns>True if Socket.IO should not process the data.</returns>
        protected virtual bool OnSocketRawData(ISocket socket, ArraySegment<byte> data)
        {
            // Returning false leaves raw data to normal Socket.IO processing. Derived classes may
            // override this to intercept it.
            return false; // don't handle specially
        }

        /// <summary>
        /// Event names are compared ignoring case. A non-null return acknowledges the event;
        /// unknown events, and events that fail to process, return null.
        /// </summary>
        protected virtual IEventArguments OnSocketEvent(ISocket socket, string name, IEventArguments args)
        {
            LogContext logCtx = new LogContext(socket, Version);
            if (name.Equals("user.activity", StringComparison.OrdinalIgnoreCase))
            {
                return OnUserActivityEvent(logCtx, socket, args);
            }
            else if (name.Equals("trouter.processed_message_loss", StringComparison.OrdinalIgnoreCase))
            {
                return OnProcessedMessageLoss(logCtx, socket, args);
            }

            _logger.LogWarning(logCtx.SetEventType("Unknown event received: " + name));
            return null;
        }

        private IEventArguments OnUserActivityEvent(LogContext logCtx, ISocket socket, IEventArguments args)
        {
            // A null args value produces null JSON, which then fails parsing in
            // TryReportUserActivity.
            var evtArgsJson = args?.ToJson();
            if (TryReportUserActivity(logCtx, socket, evtArgsJson, nameof(OnUserActivityEvent)))
            {
                return new EventArguments(null);
            }

            return null;
        }

        /// <summary>
        /// Reports activity only when the socket has a reporter, which OnHandshake creates only
        /// when an epid is present and the user store is enabled. Both failure paths record a
        /// metric tagged with the event source and return false.
        /// </summary>
        private bool TryReportUserActivity(LogContext logCtx, ISocketProperties socket, string eventArgsJson, string eventSource)
        {
            if ((socket.Extension is SocketExtension ext) && ext.UserActivityReporter != null)
            {
                if (UserActivityEvent.TryParseFromEventArgsJson(eventArgsJson, out var userActivityEvent))
                {
                    // The report is not awaited. Success here only means the event parsed, not
                    // that it was delivered.
                    ext.UserActivityReporter.ReportActivity(userActivityEvent, nameof(TryReportUserActivity)).ContinueAsynchronously(_logger);
                    return true;
                }
                else
                {
                    _metrics.SendUserActivityEvent("Unparsable", eventSource, "", false, Version);
                    _logger.LogWarning(logCtx.SetEventType("user.activity: Error parsing " + eventArgsJson));
                    return false;
                }
            }
            else
            {
                _metrics.SendUserActivityEvent("Unconfigured", eventSource, "", false, Version);
                _logger.LogWarning(logCtx.SetEventType("user.activity event received, but UserActivityReporter not set up"));
                return false;
            }
        }

        private IEventArguments OnProcessedMessageLoss(LogContext logCtx, ISocket socket, IEventArguments args)
        {
            if (socket.Extension is SocketExtension ext)
            {
                if (ProcessedMessageLossEvent.TryParseFromEventArgsJson(args?.ToJson(), out DroppedIndicator[] droppedIndicators))
                {
                    // Deletion of the parsed indicators is started without awaiting it. The event
                    // is acknowledged immediately.
                    _messageStoreProcessor.DeleteDroppedIndicatorsAsync(ext.ConnectionId, droppedIndicators).ContinueAsynchronously(_logger);
                    return new EventArguments(null);
                }
                else
                {
                    _logger.LogError(logCtx.SetEventType($"trouter.processed_message_loss: Error parsing {args?.ToJson()}"));
                    return null;
                }
            }
            else
            {
                _logger.LogWarning(logCtx.SetEventType($"trouter.processed_message_loss event received, but socket.Extension is not of a type {typeof(SocketExtension)}"));
                return null;
            }
        }

        /// <summary>
        /// Produces "version:connectionId:requestId". The capacity hint adds 24 to the two string
        /// lengths, enough for both separators and the digits of any long.
        /// </summary>
        private string CalculateRequestID(string clientVersion, string upstreamID, long requestID)
        {
            // Approximate result buffer length:
            // clientVersion.Length + ":".Length + upstreamID.Length + ":".Length + maximal requestID.ToString().Length
            StringBuilder sb = _tlsb.Get(clientVersion.Length + upstreamID.Length + 24);
            return sb.Append(clientVersion).Append(':').Append(upstreamID).Append(':').Append(requestID).ToString();
        }

        /// <summary>
        /// Called on every connect and termination. It forces a blocking full collection every
        /// InduceBlockingGcOnSocketActivity operations, otherwise a background one every
        /// InduceGcOnSocketActivity operations; a setting of zero or less turns that kind off.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InduceGc()
        {
            var count = Interlocked.Increment(ref _socketOperationsCounter);
            // After the counter wraps past int.MaxValue, subtracting int.MinValue adds 2^31 and
            // keeps the count non-negative: int.MinValue becomes 0, and -1 becomes 2147483647.
            if (count < 0)
            {
                count -= int.MinValue;
            }

            // The blocking setting is checked first. When both intervals divide the count, only
            // the blocking collection runs.
            if (_config.InduceBlockingGcOnSocketActivity > 0 && count % _config.InduceBlockingGcOnSocketActivity == 0)
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
            }
            else if (_config.InduceGcOnSocketActivity > 0 && count % _config.InduceGcOnSocketActivity == 0)
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: false);
            }
        }

        #endregion

        #region IResourceCleanup methods

        private bool _disposed;
        private readonly IRequestSender _requestSender;
        private readonly IHttpClient _httpClient;
        private readonly ProductContextResolver _productContextResolver;
        private readonly ClientFilter _uarForwarderClientFilter;
        private readonly ClientFilter _uarCnsClientFilter;
        private readonly ISocketAuthorizationValidatorFactory _socketAuthorizationValidatorFactory;
        private readonly IRecyclableMemoryStreamFactory _memoryStreamFactory;
        private readonly IRedactorProvider _redactorProvider;
        private readonly ILogger _clientUnauthorizedConnectionWarningLogger;
        private readonly TrouterRequestSourceUriProcessor _sourceAddressValidator;
        /// <summary>
        /// Defaults to the system clock. OnSocketConnect reads the current time through it when
        /// computing expiry and ConnectedTimestamp.
        /// </summary>
        internal IClock Clock { get; set; } = SystemClock.Instance;

        /// <summary>
        /// Pending Forward replies, created in Forward and completed in OnSocketMessage.
        /// </summary>
        private readonly ResponseNotifyCompletionDictionary<string, UpstreamResponse> _notifiers;
        /// <summary>
        /// Shared by all instances. It supplies request ids in Forward when the caller passes 0,
        /// using Interlocked so concurrent forwards get distinct values.
        /// </summary>
        private static int _requestID;
        private readonly FailedConnectionAttemptMetric _failedConnectionAttemptMetric;
        private readonly AllocationRequestMetric _allocationRequestMetric;

        /// <summary>
        /// Stops the service and releases its resources
        /// </summary>
        public void Dispose()
        {
            // Marks the service stopped and releases the token manager and mass timer. A second
            // call does nothing because of the _disposed check.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the service and releases its resources
        /// </summary>
        /// <param name="disposing">Whether managed resources should be released</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only managed resources are released, and only when disposing is true. _disposed is
            // set in both cases, so later calls return early.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                Stopped = true;
                _tokenManager?.Dispose();
                _cancellationMassTimer?.Dispose();
            }

            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Entry point for forwarding with raw request parts. It traces the call with an activity,
        /// increments any correlation vector, builds the request, finds the socket by id, and
        /// delegates to the socket overload. It then stamps latency, records metrics and counters,
        /// and marks server-generated replies as errors on the activity.
        /// </summary>
        public async Task<UpstreamResponse> Forward(int requestID, string upstreamID,
                                                    Dictionary<string, string> headers, string method, string url, string body,
                                                    Stopwatch stopwatch, TrouterRequestSource requestSource)
        {
            using (Activity forwardingActivity = TrouterServiceActivitySource.StartActivity("ForwardToClient", ActivityKind.Producer))
            {
                RequestDetails requestDetails = new RequestDetails();
                headers.TryGetValue("X-Microsoft-Skype-Chain-ID", out var chainId);
                headers.TryGetValue("X-Microsoft-Skype-Message-ID", out var messageId);
                headers.TryGetValue("MS-CV", out string requestCorrelationVector);

                // The incremented correlation vector replaces the request header and is copied
                // onto the response, so both carry the same incremented value.
                if (requestCorrelationVector != null)
                {
                    requestCorrelationVector = CorrelationVector.Parse(requestCorrelationVector).Increment();
                    headers["MS-CV"] = requestCorrelationVector;
                }

                var upRequest = new UpstreamRequest
                {
                    Method = method,
                    Url = url,
                    ClientVersion = Version,
                    Body = body,
                    RequestID = requestID != 0 ?
                        new ForwarderRequestId(requestID) :
                        new ForwarderRequestId(Interlocked.Increment(ref _requestID), 0),
                    Headers = headers
                };

                // The lookup may return null. The socket overload then answers 404, and the
                // null-conditional accesses below fall back to Unknown values.
                var socket = ActiveSockets.Find(upstreamID);

                _perfCounters.ForwardingRequestStarted();
                UpstreamResponse upResponse = await Forward(socket, upstreamID, upRequest, requestDetails, requestSource).ConfigureAwait(false);

                stopwatch.Stop();
                // Latency is measured by the caller's stopwatch, stopped after the reply or
                // failure, and truncated to whole milliseconds.
                upResponse.Headers["Trouter-Latency"] = ((int)stopwatch.Elapsed.TotalMilliseconds).ToString();

                if (requestCorrelationVector != null)
                {
                    upResponse.Headers["MS-CV"] = requestCorrelationVector;
                }

                var socketExtension = socket?.Extension as SocketExtension;
                if (socketExtension != null && socketExtension.ClientHeader != null)
                {
                    upResponse.Application = socketExtension.ClientHeader.UserApplication;
                    upResponse.LibVersion = socketExtension.ClientHeader.ClientVersion;
                    upResponse.ClientVersion = socketExtension.ClientHeader.Version;
                }

                _metrics.SendForwardEvent(stopwatch.Elapsed, upResponse.Status, upResponse.GeneratedBy, Util.GetTrouterClientType(socketExtension?.ClientHeader), upRequest.ClientVersion, socket?.TransportType ?? TransportType.Unknown, socketExtension?.EntryPointType ?? "Unknown", socketExtension?.ConnectedToWrongNode ?? false, requestSource);

                if (socketExtension != null && socketExtension.ClientHeader != null)
                {
                    upResponse.Application = socketExtension.ClientHeader.UserApplication;
                    upResponse.LibVersion = socketExtension.ClientHeader.ClientVersion;
                    upResponse.ClientVersion = socketExtension.ClientHeader.Version;
                }

                // A server-generated response is counted as a timeout when its status is 504 and
                // as a failure otherwise. Client-generated replies count as successes with the
                // elapsed time.
                if (upResponse.GeneratedBy == ResponseGeneratedBy.Server)
                {
                    forwardingActivity?.SetStatus(ActivityStatusCode.Error);
                    if (upResponse.Status == (int)HttpStatusCode.GatewayTimeout)
                    {
                        _perfCounters.ForwardingRequestTimeout();
                    }
                    else
                    {
                        _perfCounters.ForwardingRequestFailed();
                    }
                }
                else
                {
                    _perfCounters.ForwardingRequestSuccessful(stopwatch.Elapsed);
                }

                return upResponse;
            }
        }
    }
}
