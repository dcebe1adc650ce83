/*
 * Message states, store outcomes and priorities. Each enum is numbered explicitly from a nonzero
 * start, so a default zero value matches no member.
 */
namespace Common.MessageStore
{	
    public enum MessageState
    {
        Pending = 1,
        Delivered = 2,
        DeliveredNoResponse = 3,
        Undeliverable = 4,
        Expired = 5,
        Scheduled = 6,
        Unconfirmed = 7,
        Invalid = 8,
    }

    /// <summary>
    /// Status mixes store outcomes with general call results. Ok and Success are separate values,
    /// so a check for one misses the other.
    /// </summary>
    public enum Status
    {
        Ok = 1,
        NotFound = 2,
        Expired = 3,
        Full = 4,
        Modified = 5,
        Timeout = 6,
        BadMessage = 7,
        InternalError = 8,
        StorageBackendError = 9,
        Success = 10,
        Stored = 11,
        NoContent = 12,
        EntityNotFound = 13,
        ExpiredLifetime = 14,
        MessageExpired = 15,
        QueueLimitReached = 16,
        RestrictedQueue = 17,
        NotSupported = 18,
        Failed = 19,
        ServiceFailure = 20,
    }

    /// <summary>
    /// Priorities are spaced five apart, from Normal to Critical, so comparing their numbers puts
    /// them in order.
    /// </summary>
    public enum Priority
    {
        Normal = 5,
        High = 10,
        Critical = 15,
    }
}
