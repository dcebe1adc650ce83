using System;

namespace Common.MessageStore
{
    /// <summary>
    /// Operation context for operations such tryMakeRoom, tryDelete, tryDeleteByCNameUrl
    /// </summary>
    public class OperationContext
    {
        /// <summary>Execution time limit for long running operations</summary>
        public TimeSpan OperationTimeQuota { get; set; }

        /// <summary>
        /// Tells deletion operations why messages are being removed.
        /// </summary>
        public DeletionCause Cause { get ; set; }

        public enum DeletionCause
        {
            /// <summary>
            /// The explicit values may be persisted or compared, so do not renumber them.
            /// </summary>
            DeliveryToClient_ThisNode = 1,
            
            DeliveryToClient_OtherNode = 2,

            //To make room in queue and free space for another message
            MakeRoom = 3,

            ClientResponseReceived = 4,

            UnknownDeadLetter = 5,
        };
    }
}
