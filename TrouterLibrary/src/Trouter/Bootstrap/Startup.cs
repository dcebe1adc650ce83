/*
 * Builds the host's OWIN request pipeline and holds everything it needs. The constructor stores
 * the injected dependencies and creates the web-socket sweeper, two mTLS certificate validators
 * and the failed-connection metric. Configuration then tunes the HTTP listener, creates the
 * Socket.IO settings and socket manager, and chains middleware in a fixed order, ending with one
 * service controller per service, the root controller and a not-found stage. Socket.IO handshakes
 * are routed to a service by version through OnSocketIOHandshakeDispatcher, and
 * WaitForActiveRequestsAsync stops every service for shutdown or pause.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common.Certificate;
using Common.Config;
using Common.DataStructures;
using Common.Owin;
using Common.RoutingTable;
using Common.Tracking;
using Common.Util;
using Common.WebSocketTunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Microsoft.Owin.Host.HttpListener;
using Microsoft.Skype.Identity.CertificateValidation;
using Microsoft.R9.Extensions.Metering;
using Owin;
using SocketIO.Bootstrap;
using SocketIO.Events;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.BigData;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.PolicyController.Authentication;
using TrouterLibrary.Trouter.Root;
using TrouterLibrary.Trouter.Services;
using TrouterLibrary.Trouter.Services.AnonymousSocket;
using TrouterLibrary.Trouter.Throttlers;
using Microsoft.R9.Extensions.Redaction;
using static Common.Owin.AppBuilderExtensions;
using static Common.Owin.PipelineLabelerExtension;
using static Common.WebSocketTunnel.AppBuilderExtensions;
using static SocketIO.Bootstrap.AppBuilderExtension;
using static TrouterLibrary.Trouter.Services.AnonymousSocket.AnonymousSocketMiddlewareService;
using static TrouterLibrary.Trouter.Root.AppBuilderExtensions;
using static TrouterLibrary.Trouter.Services.ServiceControllerMiddleware;

namespace TrouterLibrary.Trouter.Bootstrap
{
    public class Startup
    {
        private readonly IAllStats _allStats;

        private readonly ILoggerFactory _loggerFactory;
        private readonly IMeter _meter;
        private readonly IHealthProbe _healthProbe;
        private readonly ITrouterMetrics _metrics;
        private readonly IEnvironmentInfo _environmentInfo;
        private readonly IOptionsMonitor<ITrouterConfiguration> _config;

        private readonly AllServices _allServices;
        private readonly INotary _notary;
        private readonly IPolicyController _policyController;
        private readonly IMappingUpdater _conMappingUpdater;
        private readonly IRequestSender _requestSender;
        private readonly ISocketIOEvents _socketIOEvents;
        private readonly IBigDataClient _bigDataClient;
        private readonly ITrouterPerfCounters _perfCounters;
        private readonly PipelineThrottler _pipelineThrottler;
        private readonly IRedactorProvider _redactorProvider;
        private readonly ITokenManager _tokenManager;
        private readonly IAuthenticationService<IOwinContext> _authenticationService;
        private readonly IIdentityValidator _identityValidator;
        private readonly IAuthenticationService<AnonymousSocketAuthenticationContext> _anonymousSocketAuthenticationService;
        private readonly ITrouterClientMetadataParser _trouterClientMetadataParser;

        /// <summary>
        /// One sweeper instance is shared by the Socket.IO settings and the web-socket tunnel
        /// middleware.
        /// </summary>
        private readonly WebSocketSweeper _webSocketSweeper;

        private readonly ICertificateValidator _backendCertValidator;
        private readonly ICertificateValidator _trustedClientCertValidator;

        /// <summary>
        /// Created once from the meter and reused for every handshake failure the dispatcher
        /// reports.
        /// </summary>
        private readonly FailedConnectionAttemptMetric _failedConnectionAttemptMetric;

        /// <summary>
        /// These wrapper methods let the validators be passed as delegates to the tunnel,
        /// authentication, service-controller and root middleware.
        /// </summary>
        private Task BackendCertValidateAsync(X509Certificate2 certificate)
        {
            return _backendCertValidator.ValidateAsync(certificate);
        }

        private Task TrustedClientCertValidateAsync(X509Certificate2 certificate)
        {
            return _trustedClientCertValidator.ValidateAsync(certificate);
        }

        public Startup(
            ILoggerFactory loggerFactory,
            IMeter meter,
            IHealthProbe healthProbe,
            ITrouterMetrics metrics,
            IEnvironmentInfo environmentInfo,
            IAllStats allStats,
            IOptionsMonitor<ITrouterConfiguration> config,
            AllServices allServices,
            INotary notary,
            IPolicyController policyController,
            IMappingUpdater conMappingUpdater,
            IRequestSender requestSender,
            ISocketIOEvents socketIOEvents,
            IBigDataClient bigDataClient,
            ITrouterPerfCounters perfCounters,
            PipelineThrottler pipelineThrottler,
            IRedactorProvider redactorProvider,
            ITokenManager tokenManager,
            IAuthenticationService<IOwinContext> authenticationService,
            IIdentityValidator identityValidator,
            IAuthenticationService<AnonymousSocketAuthenticationContext> anonymousSocketAuthenticationService,
            ITrouterClientMetadataParser trouterHttpRequestParser)
        {
            _loggerFactory = loggerFactory;
            _meter = meter;
            _healthProbe = healthProbe;
            _metrics = metrics;
            _environmentInfo = environmentInfo;

            _allStats = allStats;
            _config = config;
            _allServices = allServices;
            _notary = notary;
            _policyController = policyController;
            _conMappingUpdater = conMappingUpdater;
            _requestSender = requestSender;
            _socketIOEvents = socketIOEvents;
            _bigDataClient = bigDataClient;
            _perfCounters = perfCounters;
            _pipelineThrottler = pipelineThrottler;
            _redactorProvider = redactorProvider;
            _tokenManager = tokenManager;
            _authenticationService = authenticationService;
            _identityValidator = identityValidator;
            _anonymousSocketAuthenticationService = anonymousSocketAuthenticationService;
            _trouterClientMetadataParser = trouterHttpRequestParser;

            _webSocketSweeper = new WebSocketSweeper(loggerFactory);

            _backendCertValidator = new DefaultMtlsBackendClientCertificateValidator(
                _config,
                loggerFactory,
                meter);

            // The trusted-client validator gets its allowed name list through a lambda that reads
            // _config.CurrentValue each time it is invoked, so it follows configuration changes
            // rather than a snapshot taken here.
            _trustedClientCertValidator = new MtlsBackendClientCertificateValidator(
                _config,
                "MtlsTrustedClientCnames",
                () => _config.CurrentValue.GetMtlsTrustedClientCnameList(),
                loggerFactory,
                meter);

            _failedConnectionAttemptMetric = Metric.CreateFailedConnectionAttemptMetric(meter);
        }

        /// <summary>
        /// Marks the program as stopping and asks every service to stop at the same time, with a
        /// reason chosen from isPause (VMPause or ShutDown). It waits for all of them and only then
        /// clears IsRunning and IsStopping. If any Stop task faults, Task.WhenAll rethrows, leaving
        /// IsStopping true and IsRunning unchanged.
        /// </summary>
        public static async Task WaitForActiveRequestsAsync(ILogger logger, AllServices allServices, ProgramStatus programStatus, bool isHostedOnAzure, bool isPause)
        {
            // Set before any service is asked to stop, so the status reads as stopping for the
            // whole time the services are shutting down.
            programStatus.IsStopping = true;

            logger.LogInformation(isPause ? "Trouter pausing" : "Trouter stopping");

            var why = isPause ? ServerInitiatedDisconnectReason.VMPause : ServerInitiatedDisconnectReason.ShutDown;
            await Task.WhenAll(allServices.Services.Select(s => s.Stop(isHostedOnAzure, why))
                .ToArray()).ConfigureAwait(false);

            logger.LogInformation(isPause ? "Trouter paused" : "Trouter stopped");

            programStatus.IsRunning = false;
            programStatus.IsStopping = false;
        }

        /// <summary>
        /// Set up an OWIN pipeline.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            // Listener limits are applied first, from the configuration value current at startup.
            SetPerformanceMetricsForHttpListener(app, _config.CurrentValue);

            var socketConfig = CreateSocketIOConfig();
            // The same socket manager goes to the anonymous socket factory, the authentication
            // stage and the Socket.IO middleware, so all of them work on one set of sockets.
            var sockets = new SocketManager(_loggerFactory, socketConfig.PerfCounters, socketConfig.SocketIOEvents);
            var anonymousSocketMiddleware = new AnonymousSocketMiddlewareService(
                new AnonymousSocketFactory(
                    _config,
                    sockets,
                    socketConfig,
                    _anonymousSocketAuthenticationService,
                    _identityValidator,
                    _meter,
                    _notary,
                    _loggerFactory),
                _trouterClientMetadataParser,
                _loggerFactory);

            // Middleware runs in the order it is registered, so a request passes through these
            // stages top-down. The pipeline bracket sits after authentication and the web-socket
            // tunnels, so it counts and throttles only requests that get past those earlier stages
            // and also match OwinPipelinePredicate.
            app.DebugLabel("TopLevel")
                .UseTopLevelMiddleware(_loggerFactory, ResponseGeneratedBy.Trouter)
                .DebugLabel("Request logger")
                .UseRequestLogger(_loggerFactory)
                .DebugLabel("Security headers")
                .UseSecurityHeaders()
                .DebugLabel("Health checks")
                .UseHealthChecks(_healthProbe, _perfCounters)
                .DebugLabel("Secure connection")
                .UseSecureConnection(HttpStatusCode.Gone)
                .DebugLabel("Cors")
                .UseCors()
                .DebugLabel("Anonymous socket authentication")
                .UseAnonymousSocketMiddleware(anonymousSocketMiddleware)
                .DebugLabel("Auth")
                .UseAuthentication(
                    _config,
                    _metrics,
                    _loggerFactory,
                    _notary,
                    sockets,
                    TrustedClientCertValidateAsync,
                    _tokenManager,
                    _authenticationService,
                    _identityValidator)
                .DebugLabel("Websocket tunnel")
                .UseWebSocketTunnels(_loggerFactory, BackendCertValidateAsync, _webSocketSweeper)
                .DebugLabel("Pipeline bracket")
                .UsePipelineBracket(OwinPipelinePredicate, _pipelineThrottler, _perfCounters)
                .DebugLabel("Large request")
                .UseLargeRequestProtection(_config, _metrics, _loggerFactory, _bigDataClient)
                .DebugLabel("DistributedTracing")
                .UseMiddleware<DistributedTracingMiddleware>()
                .DebugLabel("Path mapping")
                .UsePathMapping(_loggerFactory)
                .DebugLabel("Gzip")
                .UseGzip()
                .DebugLabel("Socket.IO")
                .UseSocketIO(_config, _loggerFactory, socketConfig, OnSocketIOHandshakeDispatcher, sockets);

            // One service controller is added per service, in the order of _allServices.Services
            // and after Socket.IO. Each receives its own service plus the shared dependencies.
            foreach (IService service in _allServices.Services)
            {
                app.DebugLabel($"Service controller {service.Version}");
                app.UseMiddleware<ServiceControllerMiddleware>(_loggerFactory, _config, _healthProbe, service, _policyController,
                _conMappingUpdater, _requestSender, BackendCertValidateAsync, TrustedClientCertValidateAsync, _environmentInfo, _perfCounters, _meter, _metrics,
                _redactorProvider);
            }

            // The root and not-found stages are registered last, after every service controller.
            app.DebugLabel("Root controller")
                .UseRootController(BackendCertValidateAsync, _allStats)
                .DebugLabel("Not found")
                .UseNotFoundResponse(_perfCounters, _metrics);
        }

        public Task OnSocketIOHandshakeDispatcher(ISocketConfig socket, IHandshakeRequest request, IHandshakeResponse response)
        {
            // The v query value selects the service. It is compared with each service's Version by
            // exact string equality, and the first match handles the handshake.
            string version = request.Query("v");

            if (version != null)
            {
                foreach (var service in _allServices.Services)
                {
                    if (version == service.Version)
                    {
                        var task = service.OnHandshake(socket, request, response);
                        // These options let the continuation run only when the handshake task
                        // faults; it then reports an internal-server-error failure with the
                        // exception text. The original task, not this continuation, is returned,
                        // so the caller still sees the fault.
                        task.ContinueWith((t) =>
                        {
                            Util.SendFailedConnectionAttempt(
                                _failedConnectionAttemptMetric,
                                _bigDataClient,
                                request,
                                request.Query("ccid"),
                                version,
                                HttpStatusCode.InternalServerError,
                                "unexpectedException",
                                null,
                                t.Exception?.ToString(),
                                "handshake",
                                null);
                        }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                        return task;
                    }
                }
            }

            // Reached when v is missing or matches no service. The response becomes a bad request,
            // the failure is reported under the given version or "absent", and a completed false
            // result is returned.
            response.BadRequest();

            Util.SendFailedConnectionAttempt(
                _failedConnectionAttemptMetric,
                _bigDataClient,
                request,
                request.Query("ccid"),
                version ?? "absent",
                response.StatusCode,
                "unknownVersion",
                null,
                null,
                "handshake",
                null);

            return _falseTask;
        }

        /// <summary>
        /// Decides which requests the pipeline bracket counts. For a service with Version "v4", a
        /// path like "/v4/f/x" returns false, as does any "/socket.io/" path containing
        /// "-polling/"; every other path returns true. All comparisons are ordinal, so they are
        /// case-sensitive.
        /// </summary>
        private bool OwinPipelinePredicate(IOwinRequest request)
        {
            var path = request.Path.Value;
            foreach (var s in _allServices.Services)
            {
                if (path.StartsWith("/" + s.Version + "/f/", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            if (path.StartsWith("/socket.io/",StringComparison.Ordinal) && path.Contains("-polling/"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the Socket.IO settings from the current configuration. The size limit is
        /// configured in kilobytes and stored in bytes, so a MaxSocketMessageSizeInKiloBytes of 64
        /// becomes 65536.
        /// </summary>
        private SocketIOConfig CreateSocketIOConfig()
        {
            var config = _config.CurrentValue;

            var socketConfig = new SocketIOConfig
            {
                IsIntegrationEnv = config.IsIntegrationEnv(),
                TrouterNode = _environmentInfo.PublicPort(InstanceEndpoint.WssNonAuthExternal).ToString(),
                PerfCounters = _perfCounters,
                WebSocketSweeper = _webSocketSweeper,
                SocketIOEvents = _socketIOEvents,
                MessageSizeLimitInBytes = 1024 * config.MaxSocketMessageSizeInKiloBytes,
                CompressLongPollResponse =  config.CompressLongPollResponse,
            };

            // The subscriptions write into the same socketConfig object that is returned and
            // handed to the socket manager and middleware, so later configuration changes update
            // the object those components hold.
            config.Subscribe<int>(nameof(ITrouterConfiguration.MaxSocketMessageSizeInKiloBytes),
                value => socketConfig.MessageSizeLimitInBytes = 1024 * config.MaxSocketMessageSizeInKiloBytes);

            config.Subscribe<bool>(nameof(ITrouterConfiguration.CompressLongPollResponse),
                value => socketConfig.CompressLongPollResponse = value);

            return socketConfig;
        }

        /// <summary>
        /// A cached completed task shared by every rejected handshake, so no new task is allocated
        /// per rejection.
        /// </summary>
        private static readonly Task<bool> _falseTask = Task.FromResult(false);

        /// <summary>
        /// Applies accept, request, queue and timeout limits to the HTTP listener, but only when
        /// the app.Properties entry keyed by the listener type's full name is not null; otherwise
        /// nothing changes.
        /// </summary>
        private static void SetPerformanceMetricsForHttpListener(IAppBuilder app, ITrouterConfiguration config)
        {
            var owinHttpListener = (OwinHttpListener)app.Properties[typeof(OwinHttpListener).FullName];
            if (owinHttpListener != null)
            {
                owinHttpListener.SetRequestProcessingLimits(config.HttpMaxAccepts, config.HttpMaxRequests);
                owinHttpListener.SetRequestQueueLimit(config.HttpRequestQueueLimit);
                // The body-read timeout is set only for a positive duration, so zero or a negative
                // value keeps the listener's existing setting; the idle-connection timeout is
                // always applied.
                if (config.MaxRequestReadDuration.TotalSeconds > 0)
                {
                    owinHttpListener.Listener.TimeoutManager.EntityBody = config.MaxRequestReadDuration;
                }
                owinHttpListener.Listener.TimeoutManager.IdleConnection = config.HttpIdleConnectionTimeout;
            }
        }
    }
}
