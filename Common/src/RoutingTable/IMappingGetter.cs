using System;
using System.Collections.Generic;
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
        UniqueQueue<(string buid, string buidInstance, string connectTs, string endpointId)> StartFetchMapping(string connectionId,
           SendGetMappingTelemetry telemetry, CancellationToken token, Action<bool> onDiscoveryIterationStatusChange = null);

        /// <summary>
        /// Looks the connection up in every mapping store and returns one result per store: the
        /// nodes registered for the connection, and whether the store finished the lookup before
        /// the token was cancelled.
        /// </summary>
        Task<IReadOnlyList<MappingResult>> GetMappingAsync(string connectionId, CancellationToken token);

        /// <summary>
        /// True when any paired mapping store cannot be used.
        /// </summary>
        Task<bool> IsAnyRedisPairBrokenAsync();
    }
}
