using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;



namespace Common.RoutingTable
{
    public delegate void SendGetMappingTelemetry(string redisName, long durationInMs, string result);

    /// <summary>
    /// StartFetchMapping returns at once and fills the queue as lookups finish; cancelling the
    /// token stops the search.
    /// </summary>
    public interface IMappingGetter : IDisposable
    {
        UniqueQueue<(string endpoint, string connectTimestamp, string connectionId, string username)> StartFetchMapping(string connectionId,
           SendGetMappingTelemetry telemetry, CancellationToken token, Action<bool> onDiscoveryIterationStatusChange = null);

        /// <summary>
        /// True when any paired mapping store cannot be used.
        /// </summary>
        Task<bool> IsAnyRedisPairBrokenAsync();
    }
}
