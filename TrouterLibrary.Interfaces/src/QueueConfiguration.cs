/*
 * Describes one message queue by flow tag, size, priority and message time-to-live, and keeps the
 * flow tag normalized.
 */
using System;

namespace TrouterLibrary.Interfaces
{
    public class QueueConfiguration
    {
        public static readonly string DefaultQueueFlowTag = string.Empty;

        /// <summary>
        /// Leaves FlowTag null until it is assigned.
        /// </summary>
        public QueueConfiguration()
        {
        }

        public QueueConfiguration(string flowTag, int size, int priority, TimeSpan messageTTL)
        {
            FlowTag = flowTag;
            Size = size;
            Priority = priority;
            MessageTTL = messageTTL;
        }

        string _flowTag;
        public string FlowTag
        {
            get
            {
                return _flowTag;
            }
            set
            {
                // Trims and lowercases, so " Chat " is stored as "chat"; a null value throws from
                // Trim.
                _flowTag = value.Trim().ToLowerInvariant();
            }
        }

        public int Size { get; set; }

        public int Priority { get; set; }

        public TimeSpan MessageTTL { get; set; }
    }
}
