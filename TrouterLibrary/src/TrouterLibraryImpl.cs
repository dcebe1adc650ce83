/*
 * Runs the trouter and forwarder roles together in one process, sharing one set of in-memory
 * stores (mappings, messages, user activity), one ProgramStatus and one forwarder Counters between
 * them. Start must come first: it builds the trouter services and web app, then the forwarder,
 * which reuses the trouter's AllServices, and finally points the trouter request sender at the
 * forwarder's processors. TryForwardRequest hands a request straight to the forwarder processor,
 * so a host can skip the forwarder web app. StopAsync drains and tears down in reverse order:
 * forwarder, then trouter, then the throttling cache.
 */
using Common.Certificate;
using Common.Config;
using Common.DataStructures;
using Common.Logging;
using Common.MessageStore;
using Common.Outbound;
using Common.Owin;
using Common.Pooling;
using Common.RoutingTable;
using Common.Util;
using Common.WebSocketTunnel;
using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Redaction;
using Microsoft.Skype.ECS.Client;
using SocketIO.Events;
using Microsoft.Skype.Identity.CertificateValidation;
using Newtonsoft.Json;
using Owin;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using TrouterLibrary.Forwarder;
using TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Singlehost;
using TrouterLibrary.Trouter.BigData;
using TrouterLibrary.Trouter.Bootstrap;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.PolicyController.Authentication;
using TrouterLibrary.Trouter.Services;
using TrouterLibrary.Trouter.Stats;
using TrouterLibrary.Trouter.Throttlers;
using AnonymousSocketAuthenticationContext = TrouterLibrary.Trouter.Model.AnonymousSocketAuthenticationContext;
using TrouterRequestSender = TrouterLibrary.Singlehost.TrouterRequestSender;
using ForwarderRequestSender = TrouterLibrary.Singlehost.ForwarderRequestSender;

#pragma warning disable CA1724 // Type name conflicts with namespace name

namespace TrouterLibrary;

using Microsoft.R9.Extensions.Time;

using TrouterLibrary;

/// <summary>
/// Encapsulates Trouter and Forwarder to be ready to use
/// </summary>
public class TrouterLibraryImpl
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMeter _meter;
    private readonly ITrouterConfiguration _trouterConfig;
    private readonly ITrouterMetrics _trouterMetrics;
    private readonly ITrouterPerfCounters _trouterPerfCounters;
    private readonly IS2SAuth _seal;
    private readonly ITelemetrySender _telemetrySender;
    private readonly IForwarderConfiguration _forwarderConfig;
    private readonly IForwarderMetrics _forwarderMetrics;
    private readonly IForwarderPerfCounters _forwarderPerfCounters;
    /// <summary>
    /// One instance goes both to the forwarder startup and to the drain wait in StopAsync.
    /// </summary>
    private readonly Counters _forwarderCounters;
    /// <summary>
    /// One store serves both roles: it goes to AllServices twice, to the trouter startup and to the
    /// forwarder startup.
    /// </summary>
    private readonly InMemoryMappingStorage _mappingStorage;
    private readonly InMemoryMessageStore _messageStore;
    private readonly InMemoryUserActivityStore _userActivityStore;
    private readonly IRecyclableMemoryStreamFactory _memoryStreamFactory;
    private readonly IRedactorProvider _redactorProvider;
    private readonly IDiscoveredTrouterSet<InstanceUri> _discoveredTrouterSet;
    private readonly ITrouterInstancesChecker _trouterInstancesChecker;
    /// <summary>
    /// Handed to the forwarder startup and the trouter drain wait; Start marks it running only
    /// after both roles are up, so an exception during Start leaves it not running.
    /// </summary>
    private readonly ProgramStatus _programStatus = new ProgramStatus();
    private readonly IAsyncLoggingContext _asyncLoggingContext;
    private readonly ITrouterClientMetadataParser _trouterHttpRequestParser;
    private readonly IAuthenticationService<AnonymousSocketAuthenticationContext> _anonymousSocketAuthenticationService;
    private readonly ITokenManager _tokenManager;
    private readonly IIdentityValidator _identityValidator;
    private readonly IAuthenticationService<IOwinContext> _authenticationService;
    /// <summary>
    /// Null until Start fills them; StopAsync sets the services, both web apps and the throttling
    /// cache back to null.
    /// </summary>
    private AllServices? _allServices;
    private IDisposable? _trouterApp;
    private IDisposable? _forwarderApp;
    private InMemoryThrottlingCache? _throttlingCache;
    private TrouterLibrary.Forwarder.Startup? _forwarderStartup;
    private TrouterRequestSender? _trouterRequestSender;

    /// <summary>
    /// Most dependencies go through Throws.IfNull; the stream factory, logging context, request
    /// parser, redactor provider, discovered set and instance checker are stored as given. Only the
    /// in-memory stores and counters are created here, so nothing listens until Start.
    /// </summary>
    public TrouterLibraryImpl(ILoggerFactory loggerFactory, IMeter meter, ITrouterConfiguration trouterConfig, ITrouterMetrics trouterMetrics, ITrouterPerfCounters trouterPerfCounters, ITelemetrySender telemetrySender, IForwarderConfiguration forwarderConfig, IForwarderMetrics forwarderMetrics, IForwarderPerfCounters forwarderPerfCounters, IRecyclableMemoryStreamFactory memoryStreamFactory, IRedactorProvider redactorProvider, IDiscoveredTrouterSet<InstanceUri> discoveredTrouterSet, ITrouterInstancesChecker trouterInstancesChecker, IAsyncLoggingContext asyncLoggingContext, IS2SAuth seal, ITokenManager tokenManager, IAuthenticationService<IOwinContext> authenticationService, IAuthenticationService<AnonymousSocketAuthenticationContext> anonymousSocketAuthenticationService, IIdentityValidator identityValidator, ITrouterClientMetadataParser trouterHttpRequestParser)
    {
        _memoryStreamFactory = memoryStreamFactory;
        _asyncLoggingContext = asyncLoggingContext;
        _trouterHttpRequestParser = trouterHttpRequestParser;
        _tokenManager           = Throws.IfNull(tokenManager, nameof(tokenManager));
        _authenticationService  = Throws.IfNull(authenticationService, nameof(authenticationService));
        _anonymousSocketAuthenticationService = Throws.IfNull(anonymousSocketAuthenticationService, nameof(anonymousSocketAuthenticationService));
        _identityValidator      = Throws.IfNull(identityValidator, nameof(identityValidator));
        _seal = Throws.IfNull(seal, nameof(seal));
        _loggerFactory = Throws.IfNull(loggerFactory, nameof(loggerFactory));
        _meter = Throws.IfNull(meter, nameof(meter));
        _logger = loggerFactory.CreateLogger("TrouterLibrary");
        _trouterConfig = Throws.IfNull(trouterConfig, nameof(trouterConfig));
        _trouterMetrics = Throws.IfNull(trouterMetrics, nameof(trouterMetrics));
        _trouterPerfCounters = Throws.IfNull(trouterPerfCounters, nameof(trouterPerfCounters));
        _telemetrySender = Throws.IfNull(telemetrySender, nameof(telemetrySender));
        _forwarderConfig = Throws.IfNull(forwarderConfig, nameof(forwarderConfig));
        _forwarderMetrics = Throws.IfNull(forwarderMetrics, nameof(forwarderMetrics));
        _forwarderPerfCounters = Throws.IfNull(forwarderPerfCounters, nameof(forwarderPerfCounters));

        _forwarderCounters = new Counters();
        _mappingStorage = new InMemoryMappingStorage(_loggerFactory, TimeSpan.FromSeconds(1));
        // The message store's limit comes from trouter config, while the activity store reads
        // forwarder config.
        _messageStore = new InMemoryMessageStore(_trouterConfig.MStoreDefaultQueueMaxNumberOfPendingMessages);
        _userActivityStore = new InMemoryUserActivityStore(_forwarderConfig);
        _redactorProvider = redactorProvider;
        _discoveredTrouterSet = discoveredTrouterSet;
        _trouterInstancesChecker = trouterInstancesChecker;
    }

    /// <summary>
    /// Forwarder first: its request sender is built over the trouter's AllServices, so those
    /// services stay assigned until the forwarder's active requests have drained and its web app is
    /// disposed. A second call finds the fields null and disposes nothing again.
    /// </summary>
    public async Task StopAsync()
    {
        await TrouterLibrary.Forwarder.Startup.WaitForActiveRequestsAsync(_logger, new OptionsMonitorStatic<IForwarderConfiguration>(_forwarderConfig), _forwarderCounters, _forwarderMetrics).ConfigureAwait(false);

        _forwarderApp?.Dispose();
        _forwarderApp = null;

        await TrouterLibrary.Trouter.Bootstrap.Startup
            .WaitForActiveRequestsAsync(_logger, _allServices, _programStatus, isHostedOnAzure: false, isPause: false).ConfigureAwait(false);
        _allServices = null;
        _trouterApp?.Dispose();
        _trouterApp = null;

        // Disposed only after both web apps are gone, and nulled so a repeat call skips it.
        _throttlingCache?.Dispose();
        _throttlingCache = null;
    }

    /// <summary>
    /// Order matters: StartForwarder fails unless StartTrouter has already filled _allServices.
    /// With dotNotStartForwarderWebApi true the forwarder is still built and only its listener is
    /// skipped, so requests reach it through TryForwardRequest. A null policyController gets a
    /// default in StartTrouter.
    /// </summary>
    public void Start(NetshSetup trouterOptions, NetshSetup forwarderOptions,
        IPolicyController? policyController = null, bool dotNotStartForwarderWebApi = false)
    {
        StartTrouter(trouterOptions, policyController);
        StartForwarder(forwarderOptions, dotNotStartForwarderWebApi);
        // Links the two roles: the trouter request sender gets the forwarder's request and
        // user-activity processors, which exist only once StartForwarder has run; the
        // null-forgiving operator relies on that.
        _trouterRequestSender?.SetForwarderRequestProcessor(_forwarderStartup!.ForwarderRequestProcessor);
        _trouterRequestSender?.SetUserActivityProcessor(_forwarderStartup.UserActivityProcessor);

        _programStatus.IsRunning = true;
    }

    /// <summary>
    /// Guards against a call before Start, when _forwarderStartup is still null; the result comes
    /// straight from the forwarder processor, with no web app in between.
    /// </summary>
    public Task<bool> TryForwardRequest(IOwinContext context)
    {
        Throws.IfNull(_forwarderStartup, nameof(_forwarderStartup));
        return _forwarderStartup.ForwarderRequestProcessor.Process(context);
    }

    private void StartTrouter(NetshSetup trouterOptions, IPolicyController? policyController)
    {
        Throws.IfNull(trouterOptions, nameof(trouterOptions));
        Throws.IfNull(_trouterConfig, nameof(_trouterConfig));
        Throws.IfNull(_trouterMetrics, nameof(_trouterMetrics));
        Throws.IfNull(_trouterPerfCounters, nameof(_trouterPerfCounters));
        Throws.IfNull(_telemetrySender, nameof(_telemetrySender));

        var pipelineThrottler = new PipelineThrottler(_trouterConfig);
        // This one environment info, holding the mTLS and internal SSL ports, feeds the stats,
        // telemetry client, AllServices and Startup alike.
        var environmentInfo = new LocalEnvironmentInfo(_trouterConfig.PortMtls, _trouterConfig.PortSslInternal);
        var allStats = new AllStats(_trouterConfig, environmentInfo);
        var bigDataClient = new Trouter.BigData.BigDataClient(_telemetrySender, _loggerFactory, environmentInfo);
        // Kept in a field because StopAsync disposes it.
        _throttlingCache = new InMemoryThrottlingCache(_trouterConfig, _loggerFactory);
        var socketAuth = new SocketAuthorizationValidatorFactory(_seal, _trouterConfig, _loggerFactory);

        // A caller's controller is used as given; otherwise the default works from the throttling
        // cache, telemetry client and metrics built above.
        if (policyController == null)
        {
            policyController = new PolicyControllerService(_loggerFactory, _throttlingCache, bigDataClient, _trouterMetrics);
        }

        var socketIOEvents = new SocketIOEvents();
        var notary = new Notary(_trouterConfig);

        // Created before AllServices so the same sender reaches both AllServices and the Startup;
        // Start later links it to the forwarder.
        _trouterRequestSender = new TrouterRequestSender(_trouterConfig);
        // The mapping storage fills two separate parameters with one object, the health probe
        // always reports healthy, and the HTTP client is created for mTLS.
        _allServices = new AllServices(_loggerFactory, _trouterConfig, new HandshakeRateThrottler(_trouterConfig), new NullHealthProbe(), environmentInfo, notary, policyController, _mappingStorage,
            _mappingStorage, _messageStore, _trouterRequestSender, _trouterPerfCounters, _meter, _trouterMetrics, bigDataClient,
            PolicedHttpClient.CreateMtlsClient(_trouterConfig, _loggerFactory, _meter), socketAuth, _memoryStreamFactory, _redactorProvider);
        var trouterConfigMonitor = new OptionsMonitorStatic<ITrouterConfiguration>(_trouterConfig);
        // WebApp.Start runs the callback to build the OWIN pipeline and listens with the given
        // options; disposing the returned handle in StopAsync stops it.
        _trouterApp = WebApp.Start(trouterOptions.GetStartOptions(), appBuilder =>
        {
            new TrouterLibrary.Trouter.Bootstrap.Startup(_loggerFactory, _meter,
                    new NullHealthProbe(), _trouterMetrics,
                    environmentInfo, allStats,
                    trouterConfigMonitor, _allServices, notary, policyController,
                    _mappingStorage, _trouterRequestSender, socketIOEvents, bigDataClient, _trouterPerfCounters,
                    pipelineThrottler, _redactorProvider,
                    _tokenManager, _authenticationService, _identityValidator, _anonymousSocketAuthenticationService
                    , _trouterHttpRequestParser)
                .Configuration(appBuilder);
        });
    }

    private void StartForwarder(NetshSetup forwarderOptions, bool dotNotStartForwarderWebApi)
    {
        Throws.IfNull(forwarderOptions, nameof(forwarderOptions));
        Throws.IfNull(_forwarderConfig, nameof(_forwarderConfig));
        Throws.IfNull(_forwarderMetrics, nameof(_forwarderMetrics));
        Throws.IfNull(_forwarderPerfCounters, nameof(_forwarderPerfCounters));
        Throws.IfNull(_telemetrySender, nameof(_telemetrySender));
        // Fails when StartTrouter has not run, because the forwarder's request sender is built
        // over the trouter's services.
        Throws.IfNull(_allServices, nameof(_allServices));
        var forwarderConfigMonitor = new OptionsMonitorStatic<IForwarderConfiguration>(_forwarderConfig);
        var forwarderRequestSender = new ForwarderRequestSender(_allServices);
        var localInfo = new LocalEnvironmentInfo(_forwarderConfig.PortMtls, portSslInternal: 0);
        // Setting BypassForwardRequestMtlsCertValidator leaves the validator null; otherwise the
        // default mTLS client certificate validator is used.
        ICertificateValidator? certificateValidator = !_forwarderConfig.BypassForwardRequestMtlsCertValidator
            ? new DefaultMtlsBackendClientCertificateValidator(forwarderConfigMonitor, _loggerFactory, _meter)
            : null;
        // The forwarder gets the same mapping and message stores, program status, counters and
        // meter as the trouter side. The back-channel delegate throws whenever it is called,
        // because both roles live in this one object and are joined through the shared stores and
        // forwarderRequestSender.
        _forwarderStartup = new TrouterLibrary.Forwarder.Startup(
            "0", _loggerFactory, forwarderConfigMonitor, _forwarderMetrics,
            _telemetrySender,
            _mappingStorage, _messageStore, _userActivityStore, new RequestIdGenerator(localInfo), forwarderRequestSender, certificateValidator,
            c => throw new InvalidOperationException("There's no back-channel in TrouterLibraryImpl (no separate Trouter/Forwarder roles)."),
            _programStatus, new NullHealthProbe(), _forwarderPerfCounters, localInfo, _forwarderCounters,
            _asyncLoggingContext, _meter, _discoveredTrouterSet, _trouterInstancesChecker);
        // Skipping the web app still leaves _forwarderStartup set, so Start can link its
        // processors and TryForwardRequest can use it.
        if (!dotNotStartForwarderWebApi)
        {
            _forwarderApp = WebApp.Start(forwarderOptions.GetStartOptions(), appBuilder => _forwarderStartup.Configuration(appBuilder));
        }
    }
}
