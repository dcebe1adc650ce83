/*
 * Holds the outcome of a message deletion: a Status plus counts of deleted messages and payloads.
 * A bare Status converts implicitly into a result whose counts are zero. DeletionCause and
 * FoundIdMappingsCount are assigned separately after construction.
 */
using TrouterLibrary.Interfaces;

namespace Common.MessageStore
{
    public class DeletionResult 
    {
        public static implicit operator DeletionResult(Status status)
            => new(status);

        public DeletionResult(Status status,
            long deletedMessagesCount = 0,
            long deletedPayloadsCount = 0)
        {
            Status = status;

            DeletedMessagesCount = deletedMessagesCount;
            DeletedPayloadsCount = deletedPayloadsCount;
        }

        public Status Status { get; set; }

        public OperationContext.DeletionCause DeletionCause { get; set; }

        public long DeletedMessagesCount { get; set; }

        public long FoundIdMappingsCount { get; set; }

        public long DeletedPayloadsCount { get; set; }

        /// <summary>
        /// DeletionCause and FoundIdMappingsCount are not part of this text.
        /// </summary>
        public override string ToString()
            => $"status={Status} deletedMessagesCount={DeletedMessagesCount} deletedPayloadsCount={DeletedPayloadsCount}";
    }
}
