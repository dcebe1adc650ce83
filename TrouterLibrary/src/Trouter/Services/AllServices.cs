/*
 * Holds the Trouter protocol service objects and lets callers reach them by version, and rejects a
 * new xhr-polling socket that clashes with an existing one. AllServices keeps the services in an
 * array whose position encodes the version: index 0 is V3 and index 1 is V4. The V3 and V4
 * accessors return null instead of failing when the array is too short. ConflictingSocketDetector
 * compares the connection-attempt strings of two V4 sockets that share a prefix. It throws
 * ConflictingSocketException when the new socket carries the lower attempt number, and otherwise
 * returns without effect.
 */
using Common.DataStructures;
using Common.MessageStore;
using Common.Outbound;
using Common.Pooling;
using Common.RoutingTable;
using Common.Util;
using Common.WebSocketTunnel;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Redaction;
using SocketIO.Sockets;
using SocketIO.Transports;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.BigData;
using TrouterLibrary.Trouter.PolicyController;
using System;


namespace TrouterLibrary.Trouter.Services
{
    public class AllServices
    {
        /// <summary>
        /// Callers find the versions by position, so the constructor must keep V3Service first and
        /// V4Service second.
        /// </summary>
        public IService[] Services { get; private set; }
        public IService V3 
        { 
            get 
            {
                // An empty array, as set by the parameterless constructor, yields null here rather
                // than an index exception.
                if (Services.Length == 0)
                    return null;
                return Services[0];
            }
        }
        public IService V4 
        { 
            get
            {
                // At least two entries are needed, so with exactly one entry V3 is set but V4 is
                // null.
                if (Services.Length <= 1)
                    return null;
                return Services[1];
            }
        }

        /// <summary>
        /// Builds a holder with no services, so both V3 and V4 return null.
        /// </summary>
        public AllServices()
        {
            Services = [];
        }

        public AllServices(
            ILoggerFactory loggerFactory,
            ITrouterConfiguration config,
            TrouterLibrary.Trouter.Throttlers.IRateThrottler handshakeRateThrottler,
            IHealthProbe healthProbe,
            Common.Config.IEnvironmentInfo environmentInfo,
            TrouterLibrary.Trouter.Core.INotary notary,
            IPolicyController policyController,
            Common.RoutingTable.IMappingUpdater conMappingUpdater,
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
            // Both services receive the same shared dependencies, but only V3Service is given
            // socketAuthorizationValidatorFactory.
            Services = [
                new V3Service(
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
                    redactorProvider),
                new V4Service(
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
                    memoryStreamFactory,
                    redactorProvider)
            ];
        }
    }
    public class ConflictingSocketDetector
    {
        private readonly ILogger _logger;

        public ConflictingSocketDetector(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Detects a new xhr-polling socket whose connection attempt precedes that of an existing socket with the same prefix,
        /// and rejects the new socket.
        /// </summary>
        public virtual void ThrowIfConflictingSocket(ISocket newSocket, ISocket oldSocket)
        {
            // An extension that is not a SocketExtension becomes null here and ends the check at
            // the first guard.
            var newExtension = newSocket.Extension as Model.SocketExtension;
            var oldExtension = oldSocket.Extension as Model.SocketExtension;

            if (newExtension is null || oldExtension is null) { return; }    // it's not a trouter service
            // Only the new socket's transport is checked, so the old socket may use any transport.
            if (newSocket.TransportType != TransportType.XhrPolling) { return; }
            if (newExtension.ServiceVersion != V4Service.V4Version) { return; }
            if (oldExtension.ServiceVersion != V4Service.V4Version) { return; }
            // Missing or malformed values parse to an empty prefix, so the empty-prefix guards
            // below also skip them.
            var (prefix, attempt) = ParseConnectionAttemptInfo(newExtension.ConnectionAttempt);
            var (oldPrefix, oldAttempt) = ParseConnectionAttemptInfo(oldExtension.ConnectionAttempt);
            if (string.IsNullOrEmpty(prefix)) { return; }
            if (string.IsNullOrEmpty(oldPrefix)) { return; }
            // The comparison is ordinal and case-sensitive, so "Abc_1" and "abc_2" do not
            // conflict.
            if (!string.Equals(prefix, oldPrefix, StringComparison.Ordinal)) { return; }
            // Only a strictly lower attempt number is rejected: new "abc_1" against old "abc_2"
            // throws, while "abc_2" against "abc_2", or "abc_3" against "abc_2", returns.
            if (attempt >= oldAttempt) { return; }

            // The warning logs the raw connection-attempt values, while the exception message
            // carries only the scrubbed secret id.
            var logContext = new TrouterLibrary.Trouter.Logging.LogContext(newSocket, V4Service.V4Version);
            _logger.LogWarning(logContext.SetEventType($"Forcibly closing new socket (connectionAttempt={newExtension.ConnectionAttempt}) which conflicts with existing socket (connectionAttempt={oldExtension.ConnectionAttempt})."));
            throw new SocketIO.Exceptions.ConflictingSocketException($"Detected conflicting socket over xhr-polling transport. socketId={SocketIO.Utils.TelemetryUtils.ScrubSocketSecretId(newSocket.SecretId)}");
        }

        private static (string prefix, int attempt) ParseConnectionAttemptInfo(string? connectionAttempt)
        {
            // connectionAttempt is a string in the form prefix_digit.
            // otherwise return an empty prefix so that we can't accidentally match two empty prefixes (which should never happen).
            if (connectionAttempt is not null)
            {
                // The first underscore is the split point, so "a_b_3" leaves the suffix "b_3",
                // which fails to parse and falls through to the empty result.
                var separator = connectionAttempt.IndexOf("_", StringComparison.Ordinal);
                if (separator >= 0)
                {
                    // int.TryParse also accepts a leading sign, so "abc_-1" parses to attempt -1.
                    if (int.TryParse(connectionAttempt.Substring(separator + 1), out int attempt))
                    {
                        // For "abc_7" this returns ("abc", 7), while "_7" returns an empty prefix
                        // with 7, which the caller still treats as no match.
                        return (connectionAttempt.Substring(0, separator), attempt);
                    }
                }
            }
            return ("", 0);
        }
    }
} // namespace TrouterLibrary.Trouter.Services
