/*
 * Stores, removes and fetches the AllocationUser tied to a connection id. Store and remove report
 * success as a bool, and each call takes a telemetry callback.
 */
using System.Threading.Tasks;

namespace Common.RoutingTable
{
    public interface IAllocationUserStore
    {
        Task<bool> StoreUserForConnection(string connectionId, AllocationUser user, SendUpdateMappingTelemetry telemetry);
        Task<bool> RemoveUserForConnection(string connectionId, SendUpdateMappingTelemetry telemetry);
        Task<AllocationUser> RetrieveUserForConnection(string connectionId, SendGetMappingTelemetry telemetry);
    }
}
