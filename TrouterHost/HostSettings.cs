using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using TrouterLibrary.Interfaces;

namespace TrouterHost
{
    /// <summary>
    /// The settings both the Trouter and the forwarder read (section "Common" of trouterhost.json).
    /// Certificates are files (PKCS#12 or PEM with the key) named relative to the settings file.
    /// </summary>
    public abstract class CommonSettings : ICommonConfiguration
    {
        private readonly List<(string Name, Delegate Setter)> _subscriptions = new List<(string, Delegate)>();

        public string DeploymentName { get; set; }
        public bool AddressNodesByIpAddress { get; set; }
        public string CNameDomain { get; set; }
        public int MaxRequestSizeInKiloBytes { get; set; }
        public TimeSpan MaxRequestReadDuration { get; set; }
        public string SslCertificateFile { get; set; }
        public string ClientMtlsCertificateFile { get; set; }
        public X509Certificate2 SslCertificate { get; private set; }
        public X509Certificate2 ClientMtlsCertificate { get; private set; }
        public TimeSpan StaticFilesExpiration { get; set; }
        public TimeSpan MaxConnectionLifespan { get; set; }
        public string MtlsBackendCnames { get; set; }
        public string Microsoft_WindowsAzure_Deployment_BuildNumber { get; set; }
        public string Microsoft_WindowsAzure_Deployment_DataCenterRegion { get; set; }
        public string Microsoft_WindowsAzure_Deployment_EnvironmentType { get; set; }
        public string Microsoft_WindowsAzure_Deployment_EnvironmentName { get; set; }
        public string Microsoft_WindowsAzure_Deployment_DeploymentGeo { get; set; }
        public string Microsoft_WindowsAzure_Deployment_DeploymentKind { get; set; }
        public TimeSpan ForwardingTimeout { get; set; }
        public TimeSpan HttpIdleConnectionTimeout { get; set; }
        /// <summary>The longest a message of a flow is kept; the flows not listed get MaxMessageTtlDefault.</summary>
        public Dictionary<string, TimeSpan> MaxMessageTtlByFlowTag { get; set; } = new Dictionary<string, TimeSpan>();
        public TimeSpan MaxMessageTtlDefault { get; set; }
        public TimeSpan OutboundRequestTimeout { get; set; }
        public int OutboundMaxRetries { get; set; }
        public TimeSpan OutboundRetryInitialWait { get; set; }
        public double OutboundCircuitBreakerFailureThreshold { get; set; }
        public TimeSpan OutboundCircuitBreakerSamplingDuration { get; set; }
        public int OutboundCircuitBreakerMinimumThroughput { get; set; }
        public TimeSpan OutboundCircuitBreakerBreakDuration { get; set; }
        public bool MStoreEnabled { get; set; }
        public string BusyInstances { get; set; }
        public bool HealthProbeEnabled { get; set; }
        public double ResourceRecoveryMarginFactor { get; set; }
        public int PortMtls { get; set; }
        public TimeSpan RedisOperationTimeout { get; set; }

        public string[] GetMtlsBackendCnameList() => SplitList(MtlsBackendCnames);

        public TimeSpan MaxMessageTTL(string flowTag)
        {
            return flowTag != null && MaxMessageTtlByFlowTag.TryGetValue(flowTag, out TimeSpan ttl) ? ttl : MaxMessageTtlDefault;
        }

        public bool IsBusyInstance(int instanceNumber)
        {
            return SplitList(BusyInstances).Contains(instanceNumber.ToString());
        }

        /// <summary>
        /// The settings are read once at start, so a subscribed setter is kept but never called.
        /// </summary>
        public void Subscribe<T>(string settingName, Action<T> setter)
        {
            lock (_subscriptions)
            {
                _subscriptions.Add((settingName, setter));
            }
        }

        protected static string[] SplitList(string value)
        {
            return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>Binds the "Common" section and then the program's own section, and loads the certificates.</summary>
        protected void Load(IConfiguration configuration, string section, string folder)
        {
            configuration.GetSection("Common").Bind(this);
            configuration.GetSection(section).Bind(this);
            SslCertificate = LoadCertificate(folder, SslCertificateFile);
            ClientMtlsCertificate = LoadCertificate(folder, ClientMtlsCertificateFile);
        }

        private static X509Certificate2 LoadCertificate(string folder, string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            string path = Path.Combine(folder, file);
            if (File.ReadAllText(path).Contains("-----BEGIN", StringComparison.Ordinal))
            {
                using (X509Certificate2 pem = X509Certificate2.CreateFromPemFile(path))
                {
                    return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }
    }

    /// <summary>The Trouter's settings (sections "Common" and "Trouter").</summary>
    public sealed class TrouterSettings : CommonSettings, ITrouterConfiguration
    {
        public int Port { get; set; }
        public int PortSsl { get; set; }
        public int MaxPipelineLoad { get; set; }
        public int HttpMaxAccepts { get; set; }
        public int HttpMaxRequests { get; set; }
        public int HttpRequestQueueLimit { get; set; }
        public int MaxForwardingPerMinutePerConnection { get; set; }
        public string MtlsTrustedClientCnames { get; set; }
        public int MaxAllocationsPerSecond { get; set; }
        public int MaxHandshakesPerSecond { get; set; }
        public int ActiveSocketCeiling { get; set; }
        public int MaxGcTotalMemoryInMegaBytes { get; set; }
        public int MaxCpuPercentage { get; set; }
        public int MinPhysicalMemoryInMegaBytes { get; set; }
        public bool CpuBurstProtection { get; set; }
        public int MinSslThrottle { get; set; }
        public int MaxSslThrottle { get; set; }
        public bool WebSocketMemoryScrub { get; set; }
        public bool WebSocketBufferPooling { get; set; }
        public TimeSpan ConnectTimeout { get; set; }
        public TimeSpan LongPollDuration { get; set; }
        public TimeSpan LongPollMinimumDuration { get; set; }
        public TimeSpan TransmitTimeout { get; set; }
        public string InactivityTimeoutMap { get; set; }
        public TimeSpan InactivityTimeoutDefault { get; set; }
        public TimeSpan MaxInactivityTimeout { get; set; }
        public int MaxInactivityTimeoutsPerSecond { get; set; }
        public TimeSpan InactivityTimeoutMargin { get; set; }
        public int MaxSocketMessageSizeInKiloBytes { get; set; }
        public bool CompressLongPollResponse { get; set; }
        public string PolicyControllerRedisConnectionString { get; set; }
        public int PolicyControllerLimitPerHour { get; set; }
        public int Client2ClientLimitPerMinute { get; set; }
        public bool EnforceSkypetokenValidityOnV3Handshake { get; set; }
        public string PolicyControllerHashSalt { get; set; }
        public TimeSpan PolicyControllerSignatureTtl { get; set; }
        public TimeSpan PolicyControllerSignatureV3Ttl { get; set; }
        public string PolicyControllerSignatureIssuer { get; set; }
        public string PolicyControllerUnthrottledUsers { get; set; }
        public string PolicyControllerUnthrottledTenants { get; set; }
        public string SkypeTokenSdkInitialKeys { get; set; }
        public string SkypeTokenSdkInitialNamespaceKeyIds { get; set; }
        public SealFactoryConfiguration SealFactoryConfiguration { get; set; } = new SealFactoryConfiguration();
        public bool UseCaeCheckMiddleware { get; set; }
        public string SkypetokenEnvironment { get; set; }
        public string EcsEnvironment { get; set; }
        public string DeploymentDefaultCName { get; set; }
        public string ForwarderCName { get; set; }
        public double MaxDisconnectsPerSecond { get; set; }
        public double MaxDrainDisconnectsPerSecond { get; set; }
        public TimeSpan DisconnectWarningInterval { get; set; }
        public string ConnectionIdSignatureKey { get; set; }
        public string AllowClient2ClientPathPattern { get; set; }
        public Regex AllowClient2ClientPathRegex { get; private set; }
        public Dictionary<string, string> SignerKeys { get; set; } = new Dictionary<string, string>();
        public string[] NotaryScopes { get; set; } = Array.Empty<string>();
        public bool IssueCaeEnabledSignaturesForAadTokens { get; set; }
        public TimeSpan PostingToCnsMutePeriod { get; set; }
        public int CnsActiveEndpointTimeoutInSeconds { get; set; }
        public string CnsBaseUri { get; set; }
        public int CnsMaxFollowedRedirects { get; set; }
        public TimeSpan UserActivityForwardingMutePeriod { get; set; }
        public TimeSpan UserActivityForwardingRequestTtl { get; set; }
        public string UserActivityReportingToForwarderFilter { get; set; }
        public string UserActivityReportingToCnsFilter { get; set; }
        public HashSet<string> TeamsPlatforms { get; set; } = new HashSet<string>();
        public bool EnableAllocationUserStore { get; set; }
        public TimeSpan ContinuousSocketAuthorizationCheckInterval { get; set; }
        public string ContinuousSocketAuthorizationClientFilter { get; set; }
        public string DrainAllConnectionsHost { get; set; }
        public long DrainConnectedBeforeTimestampMsec { get; set; }
        public bool BlockHandshakes { get; set; }
        public bool ThrottleSignedHandshakes { get; set; }
        public int WebSocketBackTunnelLanes { get; set; }
        public int InduceBlockingGcOnSocketActivity { get; set; }
        public int InduceGcOnSocketActivity { get; set; }
        public bool BlockForwarding { get; set; }
        public string HandshakeRedirectHost { get; set; }
        public string HandshakeRedirectPattern { get; set; }
        public Regex HandshakeRedirectRegex { get; private set; }
        public bool BlockAllocations { get; set; }
        public string AllocationRedirectHost { get; set; }
        public string AllocationRedirectPattern { get; set; }
        public Regex AllocationRedirectRegex { get; private set; }
        public int PortSslInternal { get; set; }
        public int PortForwarder { get; set; }
        public TimeSpan HealthProbeCoolDownPeriod { get; set; }
        public bool MStoreMessageLossEnabled { get; set; }
        public int MStoreReadSize { get; set; }
        public int MStoreDefaultQueueMaxNumberOfPendingMessages { get; set; }

        IReadOnlyDictionary<string, string> ITrouterConfiguration.SignerKeys => SignerKeys;

        IReadOnlyCollection<string> ITrouterConfiguration.NotaryScopesCollection => NotaryScopes;

        ISet<string> ITrouterConfiguration.TeamsPlatformsSet => TeamsPlatforms;

        public string[] GetMtlsTrustedClientCnameList() => SplitList(MtlsTrustedClientCnames);

        public bool IsIntegrationEnv()
        {
            return string.Equals(Microsoft_WindowsAzure_Deployment_EnvironmentType, "Integration", StringComparison.OrdinalIgnoreCase);
        }

        public static TrouterSettings Load(IConfiguration configuration, string folder)
        {
            var settings = new TrouterSettings();
            settings.Load(configuration, "Trouter", folder);
            settings.AllowClient2ClientPathRegex = ToRegex(settings.AllowClient2ClientPathPattern);
            settings.HandshakeRedirectRegex = ToRegex(settings.HandshakeRedirectPattern);
            settings.AllocationRedirectRegex = ToRegex(settings.AllocationRedirectPattern);
            return settings;
        }

        private static Regex ToRegex(string pattern)
        {
            return string.IsNullOrEmpty(pattern) ? null : new Regex(pattern, RegexOptions.Compiled);
        }
    }

    /// <summary>The forwarder's settings (sections "Common" and "Forwarder").</summary>
    public sealed class ForwarderSettings : CommonSettings, IForwarderConfiguration
    {
        public int TargetPortMtls { get; set; }
        /// <summary>The flows (besides the default one, "") whose messages the forwarder takes.</summary>
        public string[] SupportedFlowTags { get; set; } = Array.Empty<string>();
        public bool IsActivityServiceEnabled { get; set; }
        public string ActivityServiceBaseUrl { get; set; }
        public TimeSpan ActivityServiceRecordTtl { get; set; }
        public TimeSpan ActivityServiceSnapshotPeriod { get; set; }
        public TimeSpan MessageStoreTimeReserve { get; set; }
        public bool BypassForwardRequestMtlsCertValidator { get; set; }
        public double ConnectionCloseProbability { get; set; }
        public bool BigDataEnabled { get; set; }
        public bool ShuffleDiscoveredTrouters { get; set; }

        public bool IsFlowTagSupported(string flowTag)
        {
            return flowTag == QueueConfiguration.DefaultQueueFlowTag || SupportedFlowTags.Contains(flowTag, StringComparer.OrdinalIgnoreCase);
        }

        public static ForwarderSettings Load(IConfiguration configuration, string folder)
        {
            var settings = new ForwarderSettings();
            settings.Load(configuration, "Forwarder", folder);
            return settings;
        }
    }
}
