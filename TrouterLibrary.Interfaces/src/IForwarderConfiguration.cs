/*
 * Forwarder settings added on top of ICommonConfiguration: mTLS listening and target ports, which
 * flow tags are supported, activity-service endpoint and timing, message-store time reserve, Redis
 * timeout and connection-handling switches.
 */
using System;

namespace TrouterLibrary.Interfaces
{
    public interface IForwarderConfiguration : ICommonConfiguration
    {
        int PortMtls { get; }
        int TargetPortMtls { get; }
        bool IsFlowTagSupported(string flowTag);
        bool IsActivityServiceEnabled { get; }
        string ActivityServiceBaseUrl { get; }
        TimeSpan ActivityServiceRecordTtl { get; }
        TimeSpan ActivityServiceSnapshotPeriod { get; }
        TimeSpan MessageStoreTimeReserve { get; }
        bool BypassForwardRequestMtlsCertValidator { get; }
        double ConnectionCloseProbability { get; }
        bool BigDataEnabled { get; }
        /// <summary>
        /// When set, the nodes found for a connection are tried in random order.
        /// </summary>
        bool ShuffleDiscoveredTrouters { get; }
        /// <summary>
        /// Also declared on ITrouterConfiguration, which extends the same base separately.
        /// </summary>
        TimeSpan RedisOperationTimeout { get; }
    }
}
