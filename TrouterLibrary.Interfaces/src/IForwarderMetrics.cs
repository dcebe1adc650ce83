/*
 * Forwarder telemetry sink with one method per event. It covers tunnels, Redis mapping lookups,
 * trouter discovery, message-store writes, buffer pressure, activity reporting and shutdown.
 */
using System;

namespace TrouterLibrary.Interfaces
{
    public interface IForwarderMetrics
    {
        void SendLargeRequestProtectorMetric(string closeConnectionReason);
        /// <summary>
        /// The only timing here taken as a TimeSpan; the other duration parameters in this
        /// interface are plain millisecond counts.
        /// </summary>
        void SendTunnelConnectMetric(TimeSpan elapsed, string targetHost);
        void SendTunnelDisconnectedMetric(string targetHost);
        void SendTunnelConnectionErrorMetric(string targetHost);
        void SendUnexpectedResponseMetric(string result, string type);
        void SendMappingGet(string redisName, long durationInMs, string result);
        void SendUnexpectedError(string type);
        /// <summary>
        /// responder is a string here, unlike ITrouterMetrics.SendForwardEvent, which takes the
        /// ResponseGeneratedBy enum.
        /// </summary>
        void SendDiscoveredTrouters(long discoveredTrouterCount, int statusCode, string responder);
        void SendMessageStoreStoreMetric(long durationInMs, string flowTag, string result);
        void SendInvalidRequestMetric(string reason);
        void SendPreallocatedBufferWatermarkMetric(string bufferName, long percentage);
        void SendPreallocatedBufferStreamHeapAllocationMetric(long count);
        void SendPreallocatedBufferSlabHeapAllocationMetric(long count);
        void SendWebsocketTunnelRequestMetric(int statusCode, int attemptNum);
        void SendUserActivityEvent(string state, string result);
        void SendUserDisconnectionEvent(string result);
        void SendRegistrarActivityServiceMetric(long durationInMs, string eventType, string status);
        void SendActiveRequestsBeforeStop(long requestsCount);
        void SendConnectionClose(string reason);
        /// <summary>
        /// Batch counterpart of SendMappingGet that adds the batch size; it lacks the Send prefix
        /// the other members use.
        /// </summary>
        void MappingBatchMetric(string redisName, long durationInMs, string result, int batchSize);
    }
}
