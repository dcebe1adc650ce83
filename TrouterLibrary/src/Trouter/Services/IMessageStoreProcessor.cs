/*
 * Declares message store operations keyed by connection id: processing with an iteration count
 * that defaults to zero, deleting a request or dropped indicators, handling dropped indicators for
 * a socket, and clearing queue observation flags, each reporting a bool result.
 */
using System.Threading.Tasks;

using SocketIO.Sockets;

namespace TrouterLibrary.Trouter.Services
{
    using global::Common.MessageStore;

    public interface IMessageStoreProcessor
    {
        Task<bool> ProcessAsync(string connectionId, int iteration = 0);
        Task<bool> DeleteRequestAsync(string connectionId, int requestId, string flowTag, double sequenceNumber);
        Task<bool> DeleteDroppedIndicatorsAsync(string connectionId, DroppedIndicator[] droppedIndicators);
        Task<bool> ProcessDroppedIndicatorsAsync(ISocket s, string connectionId);
        Task<bool> ClearQueueObservationFlagsAsync(string connectionId);
    }
}
