/*
 * Per-connection message storage: storing, querying up to a count and deleting messages, plus
 * dropped indicators per flow tag and queue observation flags. Every call takes an
 * OperationContext and reports a Status. Queries also return a Status for each item, so every item
 * carries its own result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Common.MessageStore
{
    /// <summary>
    /// Implementations must be disposed.
    /// </summary>
    public interface IMessageStore : IDisposable
    {
        /// <summary>
        /// If assumeSoonerExpiration is left out, it is TimeSpan.Zero.
        /// </summary>
        Task<Status> StoreMessageAsync(string connectionId, Message message, OperationContext context, TimeSpan assumeSoonerExpiration = default(TimeSpan));
        Task<(Status Status, IList<(Status Status, Message Message)> Results)> QueryMessagesAsync(string connectionId, uint count, OperationContext context);
        Task<Status> DeleteMessageAsync(string connectionId, Message message, OperationContext context);

        Task<Status> SetMessageDroppedIndicatorAsync(string connectionId, string flowTag, OperationContext context);
        Task<(Status Status, IList<(Status Status, DroppedIndicator DroppedIndicator)> Results)> GetMessageDroppedIndicatorsAsync(string connectionId, OperationContext context);
        Task<Status> DeleteMessageDroppedIndicatorAsync(string connectionId, DroppedIndicator droppedIndicator, OperationContext context);
        Task<Status> ClearQueueObservationFlagsAsync(string connectionId, OperationContext context);
    }
}
