/*
 * Builds the forwarder's OWIN pipeline and the objects it needs. The constructor wires the
 * injected services into a ForwarderRequestProcessor and a BigDataClient. It creates a
 * UserActivityProcessor with an mTLS HTTP client only when a user activity store is supplied.
 * Configuration then registers middleware in a fixed order, from the outermost to the innermost:
 * top-level handling, security headers, health checks, connection close, optional large-request
 * protection, request logging, CORS, optional secure-connection enforcement, gzip decompression, a
 * subclass hook, the async logging context, tracing, the forwarder, user activity, and finally the
 * 404 fallback. WaitForActiveRequestsAsync is a separate shutdown helper that waits for in-flight
 * requests to drain.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;

using Microsoft.CommonSchema.Services.Logging;
using Common.Config;
using Common.Owin;
using Common.Outbound;
using Common.RoutingTable;
using Common.WebSocketTunnel;
using Common.Logging;
using TrouterLibrary.Forwarder.UserActivity;
using TrouterLibrary.Interfaces;
using Common.MessageStore;
using Common.Util;
using Microsoft.Skype.Identity.CertificateValidation;
using TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks;

namespace TrouterLibrary.Forwarder
{
    /// <summary>
    /// Fields are protected and ConfigurePreForwarderMiddleware is virtual, so derived startups can
    /// reuse the wiring and add their own middleware.
    /// </summary>
    public class Startup
    {
        protected readonly ILoggerFactory _loggerFactory;
        protected readonly IOptionsMonitor<IForwarderConfiguration> _config;
        protected readonly IForwarderMetrics _metrics;
        protected readonly IRequestIdGenerator _requestIdGenerator;
        protected readonly IMappingGetter _mappingGetter;
        protected readonly IMessageStore _messageStore;
        protected readonly IRequestSender _requestSender;
        protected readonly IForwarderPerfCounters _perfCounters;
        protected readonly Counters _counters;
        protected readonly BigDataClient _bigDataClient;
        /// <summary>
        /// The same delegate is handed to both ForwarderRequestProcessor and the user activity
        /// middleware. When it is null, every /useractivity request is answered 401.
        /// </summary>
        protected Func<IOwinContext, Task<bool>> _backchannelCertValidator;
        private readonly IAsyncLoggingContext _asyncLoggingContext;
        private readonly IProgramStatus _programStatus;
        private readonly IHealthProbe _healthProbe;
        /// <summary>
        /// Null unless a user activity store was passed in. In that case the user activity
        /// middleware answers /useractivity calls with 503 after the certificate check.
        /// </summary>
        private readonly UserActivityProcessor _userActivityProcessor;

        public IForwarderRequestProcessor ForwarderRequestProcessor { get; }

        /// <summary>Null when there is no user activity store.</summary>
        public IUserActivityProcessor UserActivityProcessor => _userActivityProcessor;

        public Startup(
            string currentRoleInstanceId,
            ILoggerFactory loggerFactory
            , IOptionsMonitor<IForwarderConfiguration> config
            , IForwarderMetrics metrics
            , ITelemetrySender telemetrySender
            , IMappingGetter mappingGetter
            , IMessageStore messageStore
            , IUserActivityStore userActivityStore
            , IRequestIdGenerator requestIdGenerator
            , IRequestSender requestSender
            , ICertificateValidator certificateValidator
            , Func<IOwinContext, Task<bool>> backchannelCertValidator
            , IProgramStatus programStatus
            , IHealthProbe healthProbe
            , IForwarderPerfCounters perfCounters
            , IEnvironmentInfo environmentInfo
            , Counters counters
            , IAsyncLoggingContext asyncLoggingContext
            , Microsoft.R9.Extensions.Metering.IMeter meter
            , IDiscoveredTrouterSet<Common.DataStructures.InstanceUri> discoveredTrouterSet
            , ITrouterInstancesChecker trouterInstancesChecker
        )
        {
            _loggerFactory = loggerFactory;
            _config = config;
            _metrics = metrics;
            _mappingGetter = mappingGetter;
            _messageStore = messageStore;
            _requestIdGenerator = requestIdGenerator;
            _requestSender = requestSender;
            _backchannelCertValidator = backchannelCertValidator;
            _programStatus = programStatus;
            _healthProbe = healthProbe;
            _perfCounters = perfCounters;
            _counters = counters;
            _asyncLoggingContext = asyncLoggingContext;

            // The mTLS client and the processor exist only together with a store. Without a store,
            // no outbound client is created for user activity.
            if (userActivityStore != null)
            {
                var uaClient = PolicedHttpClient.CreateMtlsClient(_config.CurrentValue, _loggerFactory, meter);

                _userActivityProcessor = new UserActivityProcessor(userActivityStore, uaClient, _config, _metrics,
                    _loggerFactory);
            }

            // BigDataEnabled and DeploymentName are read once from CurrentValue here. Later
            // configuration changes do not reach this client.
            _bigDataClient = new BigDataClient(_loggerFactory, _config.CurrentValue.BigDataEnabled,
                _config.CurrentValue.DeploymentName, currentRoleInstanceId, telemetrySender);

            ForwarderRequestProcessor = new ForwarderRequestProcessor(
                _loggerFactory,
                _config,
                _metrics,
                _perfCounters,
                meter,
                _bigDataClient,
                _counters,
                _mappingGetter,
                _messageStore,
                _requestIdGenerator,
                _requestSender,
                environmentInfo,
                certificateValidator,
                _backchannelCertValidator,
                asyncLoggingContext,
                discoveredTrouterSet,
                trouterInstancesChecker);
        }

        /// <summary>
        /// The deadline is the smaller of the idle timeout plus 30 s and 270 s. For example, a 120
        /// s timeout gives min(150, 270) = 150 s, and a 600 s timeout is capped at 270 s. Leftover
        /// requests produce a warning and a metric rather than an exception.
        /// </summary>
        public static async Task WaitForActiveRequestsAsync(ILogger logger, IOptionsMonitor<IForwarderConfiguration> config, Counters counters, IForwarderMetrics metrics)
        {
            logger.LogInformation("Forwarder stopping, {activeIncoming} active incoming requests", counters.ActiveIncoming);
            var time = DateTime.UtcNow;
            // IIS web workers can not run forever, despite our best efforts we'll wait a maximum of 4.5 minutes.
            // Try to kill ourselves on a friendly note before the webworker gets killed by IIS.
            DateTime stopAfter = time.Add(TrouterDateTimeUtil.Min(
                config.CurrentValue.HttpIdleConnectionTimeout.Add(TimeSpan.FromSeconds(30)),
                TimeSpan.FromSeconds(270)));
            // The counter is sampled every 5 s, so the wait can end up to 5 s after the deadline
            // or after the last request finishes.
            while (counters.ActiveIncoming > 0 && stopAfter > DateTime.UtcNow)
            {
                // Check for active connections fairly rarely
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }

            if (counters.ActiveIncoming > 0)
            {
                // The counter is read once, so the log line and the metric report the same number
                // even if requests finish in between.
                long activeIncomingRequests = counters.ActiveIncoming;
                logger.LogWarning("Forwarder stopped, {activeIncomingRequests} active incoming requests remain",
                    activeIncomingRequests);
                metrics.SendActiveRequestsBeforeStop(activeIncomingRequests);
            }
        }

        /// <summary>
        /// Runs after gzip decompression and before the async logging context and the forwarder.
        /// Anything added here sees decompressed bodies.
        /// </summary>
        protected virtual void ConfigurePreForwarderMiddleware(Owin.IAppBuilder app)
        {
        }

        public void Configuration(IAppBuilder app)
        {
            // Registered first, so it wraps every later component. The callback counts the bad
            // incoming requests that it reports.
            app.UseMiddleware<TopLevelMiddleware>(_loggerFactory, new Action<IOwinResponse>(response => _perfCounters.IncomingBad()), "Forwarder");

            // Placed before the health checks, so health-check responses also carry the security
            // headers.
            app.Use(new Func<IOwinContext, Func<Task>, Task>((context, next) =>
            {
                global::Common.Owin.SecurityHeaders.AddSecurityHeaders(context);
                return next();
            }));

            app.DebugLabel("Health checks")
                .UseHealthChecks(_healthProbe, _perfCounters);

            app.UseMiddleware<ConnectionCloseMiddleware>(_loggerFactory, _config, _metrics, _programStatus);

            // Both limits must be positive to enable protection. The size is given in kilobytes
            // and converted to bytes, so 64 becomes 65536.
            if (_config.CurrentValue.MaxRequestReadDuration.TotalSeconds > 0 &&
                _config.CurrentValue.MaxRequestSizeInKiloBytes > 0)
            {
                app.DebugLabel("Large request protector");
                app.UseMiddleware<LargeRequestProtectorMiddleware>(
                    _loggerFactory,
                    _config.CurrentValue.MaxRequestSizeInKiloBytes * 1024,
                    _config.CurrentValue.MaxRequestReadDuration,
                    new Action<string, IOwinRequest>((closeConnectionReason, request) =>
                    {
                        // Each close reason is recorded twice: once as a metric and once as a
                        // big-data event with the full URL and the request headers.
                        _metrics.SendLargeRequestProtectorMetric(closeConnectionReason);
                        string url = request.Uri.AbsoluteUri;
                        _bigDataClient.SendLargeRequestProtectorEvent(closeConnectionReason, url, request.Headers);
                    }));
            }

            // Throwing here aborts pipeline setup entirely rather than starting a forwarder that
            // skips client-certificate checks.
            if (_config.CurrentValue.BypassForwardRequestMtlsCertValidator)
            {
                throw new InvalidOperationException(
                    "`BypassForwardRequestMtlsCertValidator` cannot be " +
                    "set to true if Forwarder WebAPI is enabled (would allow unauthorized forwarding requests).");
            }

            app.DebugLabel("Request logger")
                .UseRequestLogger(_loggerFactory);

            app.DebugLabel("Cors").UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);

            // Added only when an mTLS port is configured, with NotFound as the status it is given.
            if (_config.CurrentValue.PortMtls > 0)
            {
                app.DebugLabel("Secure connection")
                    .UseSecureConnection(HttpStatusCode.NotFound);
            }

            app.DebugLabel("Gzip");
            app.UseMiddleware<GzipDecompressorMiddleware>();

            app.DebugLabel("Service");
            ConfigurePreForwarderMiddleware(app);
            // Registered ahead of tracing, the forwarder and the user activity middleware, which
            // read the logging context through _asyncLoggingContext.Get().
            app.UseMiddleware<AsyncContextMiddleware>(_asyncLoggingContext);
            app.UseMiddleware<DistributedTracingMiddleware>();
            app.UseMiddleware<ForwarderMiddleware>(ForwarderRequestProcessor);

            // Always registered, even when the processor is null. The middleware itself then
            // decides between 401, 503 and normal processing.
            app.DebugLabel("User Activity")
                .UseUserActivityMiddleware(_userActivityProcessor, _backchannelCertValidator, _loggerFactory,
                    _asyncLoggingContext);

            // The innermost component: whatever passes through every earlier middleware gets 404
            // here.
            app.DebugLabel("Not found").UseMiddleware<NotFoundMiddleware>(_metrics);
        }
    }
}
