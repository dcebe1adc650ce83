/*
 * Writes and removes connection mappings, keyed by connection id, connect timestamp and endpoint,
 * and reads back the stored username hash. Store and remove report success as a bool.
 */
using System;
using System.Threading.Tasks;

namespace Common.RoutingTable
{
    /// <summary>
    /// Telemetry callback giving the operation type, its duration in milliseconds and a result
    /// text.
    /// </summary>
    public delegate void SendUpdateMappingTelemetry(string type, long durationInMs, string result);

    public interface IMappingUpdater : IDisposable
    {
        Task<bool> StoreMappingAsync(string connectionId, string connectTimestamp, byte[] usernameHash, string endpointId, SendUpdateMappingTelemetry telemetry);
        Task<bool> RemoveMappingAsync(string connectionId, string connectTimestamp, string endpointId, SendUpdateMappingTelemetry telemetry);
        Task<byte[]> GetUsernameHashByConnectionIdAsync(string connectionId, SendGetMappingTelemetry telemetry);
    }
}
