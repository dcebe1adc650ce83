/*
 * Settings for a connection node, extending ICommonConfiguration. It adds listening ports, request
 * and pipeline limits, resource and throttling ceilings, long-poll and inactivity timing,
 * policy-controller and signature settings, CNS posting, user-activity reporting, draining and
 * blocking switches, and message-store tuning. Values are read through getters.
 * MStoreMessageLossEnabled is the only member with a setter, so it is the one setting callers can
 * change through this contract. Some values arrive already parsed, such as the Regex members,
 * SignerKeys and TeamsPlatformsSet, while others stay raw strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TrouterLibrary.Interfaces
{
    public interface ITrouterConfiguration : ICommonConfiguration
    {
        /// <summary>
        /// Listening ports; more port numbers appear further down as PortMtls, PortSslInternal and
        /// PortForwarder.
        /// </summary>
        int Port { get; }
        int PortSsl { get; }
        int MaxPipelineLoad { get; }
        int HttpMaxAccepts { get; }
        int HttpMaxRequests { get; }
        int HttpRequestQueueLimit { get; }

        int MaxForwardingPerMinutePerConnection { get; }
        string MtlsTrustedClientCnames { get; }

        string[] GetMtlsTrustedClientCnameList();

        bool IsIntegrationEnv();

        /// <summary>
        /// Admission and resource ceilings, each a count or per-second rate, with memory in
        /// megabytes and CPU as a percentage.
        /// </summary>
        int MaxAllocationsPerSecond { get; }
        int MaxHandshakesPerSecond { get; }
        int ActiveSocketCeiling { get; }
        int MaxGcTotalMemoryInMegaBytes { get; }
        int MaxCpuPercentage { get; }
        int MinPhysicalMemoryInMegaBytes { get; }
        bool CpuBurstProtection { get; }
        int MinSslThrottle { get; }
        int MaxSslThrottle { get; }
        bool WebSocketMemoryScrub { get; }
        bool WebSocketBufferPooling { get; }

        TimeSpan ConnectTimeout { get; }
        TimeSpan LongPollDuration { get; }
        TimeSpan LongPollMinimumDuration { get; }
        TimeSpan TransmitTimeout { get; }

        /// <summary>
        /// The map is a raw string whose format this contract does not fix; the default and maximum
        /// are typed TimeSpans.
        /// </summary>
        string InactivityTimeoutMap { get; }
        TimeSpan InactivityTimeoutDefault { get; }
        TimeSpan MaxInactivityTimeout { get; }
        int MaxInactivityTimeoutsPerSecond { get; }
        TimeSpan InactivityTimeoutMargin { get; }
        int MaxSocketMessageSizeInKiloBytes { get; }
        bool CompressLongPollResponse { get; }
        string PolicyControllerRedisConnectionString { get; }
        int PolicyControllerLimitPerHour { get; }
        int Client2ClientLimitPerMinute { get; }
        bool EnforceSkypetokenValidityOnV3Handshake { get; }
        string PolicyControllerHashSalt { get; }
        TimeSpan PolicyControllerSignatureTtl { get; }
        TimeSpan PolicyControllerSignatureV3Ttl { get; }
        
        string PolicyControllerSignatureIssuer { get; }
        string PolicyControllerUnthrottledUsers { get; }
        string PolicyControllerUnthrottledTenants { get; }
        string SkypeTokenSdkInitialKeys { get; }
        string SkypeTokenSdkInitialNamespaceKeyIds { get; }
        /// <summary>
        /// Carries the AAD inbound policy switch and its authority and audiences.
        /// </summary>
        SealFactoryConfiguration SealFactoryConfiguration { get; }
        bool UseCaeCheckMiddleware { get; }
        string SkypetokenEnvironment { get; }
        string EcsEnvironment { get; }
        string DeploymentDefaultCName { get; }
        string ForwarderCName { get; }
        double MaxDisconnectsPerSecond { get; }
        double MaxDrainDisconnectsPerSecond { get; }
        TimeSpan DisconnectWarningInterval { get; }

        string ConnectionIdSignatureKey { get; }
        Regex AllowClient2ClientPathRegex { get; }
        IReadOnlyDictionary<string, string> SignerKeys { get; }
        IReadOnlyCollection<string> NotaryScopesCollection { get; }
        bool IssueCaeEnabledSignaturesForAadTokens { get; }

        TimeSpan PostingToCnsMutePeriod { get; }
        int CnsActiveEndpointTimeoutInSeconds { get; }
        string CnsBaseUri { get; }
        int CnsMaxFollowedRedirects { get; }
        TimeSpan UserActivityForwardingMutePeriod { get; }
        TimeSpan UserActivityForwardingRequestTtl { get; }
        string UserActivityReportingToForwarderFilter { get; }
        string UserActivityReportingToCnsFilter { get; }
        ISet<string> TeamsPlatformsSet { get; }
        bool EnableAllocationUserStore { get; }
        TimeSpan ContinuousSocketAuthorizationCheckInterval { get; }
        string ContinuousSocketAuthorizationClientFilter { get; }
        string DrainAllConnectionsHost { get; }
        /// <summary>
        /// A millisecond timestamp held as a long, not a DateTime.
        /// </summary>
        long DrainConnectedBeforeTimestampMsec { get; }
        bool BlockHandshakes { get; }
        bool ThrottleSignedHandshakes { get; }
        int WebSocketBackTunnelLanes { get; }
        int InduceBlockingGcOnSocketActivity { get; }
        int InduceGcOnSocketActivity { get; }
        bool BlockForwarding { get; }
        /// <summary>
        /// Each redirect host comes with its own Regex, here for handshakes and below for
        /// allocations.
        /// </summary>
        string HandshakeRedirectHost { get; }
        Regex HandshakeRedirectRegex { get; }
        bool BlockAllocations { get; }
        string AllocationRedirectHost { get; }
        Regex AllocationRedirectRegex { get; }

        /// <summary>
        /// PortMtls and RedisOperationTimeout share names and types with IForwarderConfiguration
        /// members, so a class implementing both interfaces can satisfy each pair with one
        /// property.
        /// </summary>
        int PortMtls { get; }
        TimeSpan RedisOperationTimeout { get; }
        int PortSslInternal { get; }
        int PortForwarder { get; }
        TimeSpan HealthProbeCoolDownPeriod { get; }
        bool MStoreMessageLossEnabled { get; set; }
        int MStoreReadSize { get; }
        int MStoreDefaultQueueMaxNumberOfPendingMessages { get; }
    }
}
