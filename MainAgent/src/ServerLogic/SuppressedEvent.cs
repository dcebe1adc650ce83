using System;

namespace MainAgent.ServerLogic
{
    /// <summary>
    /// An event sent recently; the same event id and name from the same sender is suppressed
    /// until it ages out.
    /// </summary>
    public class SuppressedEvent
    {
        public string Fqdn { get; set; }
        public long EventId { get; set; }
        public string Name { get; set; }
        public DateTime SentTime { get; set; }
    }

    /// <summary>
    /// The values of the eventSuppressionMode setting.
    /// </summary>
    public enum EventsSuppressionMode
    {
        Burst_Protection = 0,
        Events_Suppression = 1
    }
}
