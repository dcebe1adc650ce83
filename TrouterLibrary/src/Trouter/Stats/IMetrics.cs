/*
 * Extends ITrouterMetrics with reporters for mapping batches per redis name, pause actions, heap
 * allocation counts for the preallocated slab and stream buffers, buffer watermark percentages,
 * and seatbelt breaker state per route.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Stats
{
    public interface IMetrics : ITrouterMetrics
    {
        void MappingBatchMetric(string redisName, long durationInMs, string result, int batchSize);

        void SendPauseMetric(string action);

        void SendPreallocatedBufferSlabHeapAllocationMetric(long count);

        void SendPreallocatedBufferStreamHeapAllocationMetric(long count);

        void SendPreallocatedBufferWatermarkMetric(string bufferName, long percentage);

        void SendSeatbeltBreakerState(string routeId, string newBreakerStatus);
    }
}
