namespace Common.MessageStore
{	
    /// <summary>
    /// Values start at 1, so a default of 0 never matches a real state.
    /// </summary>
    public enum MessageState
    {
        Pending = 1,
        Delivered = 2,
        DeliveredNoResponse = 3,
        Undeliverable = 4,
        Expired = 5,
    }

    /// <summary>
    /// Values are fixed numbers, so keep them stable if they are stored or sent over the wire.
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
    }

    public enum Priority
    {
        /// <summary>
        /// Higher numbers mean higher priority.
        /// </summary>
        Normal = 5,
        High = 10,
    }
}
