/*
 * Configuration contract that both the node and forwarder settings interfaces extend. It covers
 * deployment identity, request size and time limits, certificates, outbound retry and
 * circuit-breaker tuning, and health and busy-instance checks. Most members are read-only values.
 * Subscribe registers a setter callback under a setting name, while MaxMessageTTL and
 * IsBusyInstance answer per flow tag and per instance number.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace TrouterLibrary.Interfaces
{
    public interface  ICommonConfiguration
    {
        string DeploymentName { get; }

        bool AddressNodesByIpAddress { get; }
        string CNameDomain { get; }
        int MaxRequestSizeInKiloBytes { get; }
        TimeSpan MaxRequestReadDuration { get; }
        X509Certificate2 SslCertificate { get; }
        X509Certificate2 ClientMtlsCertificate { get; }
        TimeSpan StaticFilesExpiration { get; }
        TimeSpan MaxConnectionLifespan { get; }
        string MtlsBackendCnames { get; }

        string[] GetMtlsBackendCnameList();
        
        string Microsoft_WindowsAzure_Deployment_BuildNumber { get; }
        string Microsoft_WindowsAzure_Deployment_DataCenterRegion { get; }
        string Microsoft_WindowsAzure_Deployment_EnvironmentType { get; }
        string Microsoft_WindowsAzure_Deployment_EnvironmentName { get; }
        string Microsoft_WindowsAzure_Deployment_DeploymentGeo { get; }
        string Microsoft_WindowsAzure_Deployment_DeploymentKind { get; }

        TimeSpan ForwardingTimeout { get; }
        TimeSpan HttpIdleConnectionTimeout { get; }
        TimeSpan MaxMessageTTL(string flowTag);
        TimeSpan OutboundRequestTimeout { get; }
        int OutboundMaxRetries { get; }
        TimeSpan OutboundRetryInitialWait { get; }
        double OutboundCircuitBreakerFailureThreshold { get; }
        TimeSpan OutboundCircuitBreakerSamplingDuration { get; }
        int OutboundCircuitBreakerMinimumThroughput { get; }
        TimeSpan OutboundCircuitBreakerBreakDuration { get; }
        bool MStoreEnabled { get; }
        bool IsBusyInstance(int instanceNumber);
        string BusyInstances { get; }
        bool HealthProbeEnabled { get; }
        double ResourceRecoveryMarginFactor { get; }

        /// <summary>
        /// Generic over the setting's value type T, so the callback receives typed values rather
        /// than strings.
        /// </summary>
        void Subscribe<T>(string settingName, Action<T> setter);
    }
}
