namespace TrouterLibrary.Trouter.Services
{
    using System;
    using Common.Config;
    using Common.MessageStore;
    using Common.Outbound;
    using Common.Pooling;
    using Common.RoutingTable;
    using Common.Util;
    using Common.WebSocketTunnel;
    using Core;
    using Microsoft.Extensions.Logging;
    using Microsoft.R9.Extensions.Metering;
    using Microsoft.R9.Extensions.Redaction;
    using PolicyController;
    using Throttlers;
    using TrouterLibrary.Interfaces;
    using Trouter.BigData;

    /// <summary>
    /// This is the service that performs V3 API actions
    /// for Trouter.
    /// </summary>
    public class V3Service : PingableService
    {
        /// <summary>
        /// The Trouter version v3.
        /// </summary>
        public const string V3Version = "v3";

        /// <summary>
        /// Initializes a new instance of the <see cref="V3Service"/> class.
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="config">The settings.</param>
        /// <param name="handshakeRateThrottler">A rate throttle.</param>
        /// <param name="healthProbe">The health probe.</param>
        /// <param name="environmentInfo">Metadata about the environment.</param>
        /// <param name="notary">A notary.</param>
        /// <param name="policyController">The policy controller.</param>
        /// <param name="conMappingUpdater">The connection mapping updater.</param>
        /// <param name="allocationUserStore">User store.</param>
        /// <param name="messageStore">The message store.</param>
        /// <param name="requestSender">The request sender.</param>
        /// <param name="perfCounters">Access to the performance counters.</param>
        /// <param name="meter">The interface to create metric instruments.</param>
        /// <param name="metrics">The Trouter metrics cache.</param>
        /// <param name="bigDataClient">The metrics client used to push data to bigdata.</param>
        /// <param name="httpClient">The HTTP client.</param>
        /// <param name="socketAuthorizationValidatorFactory">Socket authorization validator factory.</param>
        /// <param name="memoryStreamFactory">Factory for recyclable memory streams.</param>
        /// <param name="redactorProvider">Provides redaction support for sensitive data.</param>
        public V3Service(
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
            : base(
                loggerFactory,
                config,
                handshakeRateThrottler,
                healthProbe,
                environmentInfo,
                notary,
                policyController,
                conMappingUpdater,
                allocationUserStore,
                messageStore,
                requestSender,
                perfCounters,
                meter,
                metrics,
                bigDataClient,
                httpClient,
                socketAuthorizationValidatorFactory,
                memoryStreamFactory,
                redactorProvider)
        {
        }

        /// <inheritdoc />
        public override string Version
        {
            // This value is also the first segment of the reconnect path.
            get { return V3Version; }
        }

        /// <inheritdoc/>
        public override TimeSpan SignatureTtl
        {
            // The v3 service uses its own signature TTL setting, which is separate from the
            // setting used by other versions.
            get { return _config.PolicyControllerSignatureV3Ttl; }
        }

        /// <inheritdoc/>
        public override Uri GetReconnectUrl(string host)
        {
            // The v3 reconnect path always ends in /c, which matches the path built in
            // SendEventConnected.
            return new Uri($"https://{host}/{this.Version}/c");
        }
    }
}
