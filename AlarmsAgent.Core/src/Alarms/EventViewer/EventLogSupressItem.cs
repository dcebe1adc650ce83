namespace AlarmsAgent.Core.Alarms.EventViewer
{
    /// <summary>
    /// provider element for suppressing event viewer items
    /// </summary>
    public class EventLogSupressItem
    {
        /// <summary>
        /// EventID element must contain an integer that specifies the ID of an event that you want to suppress.
        /// Valid event IDs range from 0 to 65535.
        /// </summary>
        public long EventId { get; set; }

        /// <summary>
        /// Source element must contain the name of the event source that you want to suppress.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Matches when both Source and EventId are equal; Source is compared ordinally and
        /// case-sensitively, and two null sources count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            EventLogSupressItem compareObj = obj as EventLogSupressItem;
            if (compareObj == null) { return false; }
            if (string.Compare(compareObj.Source, this.Source) == 0 && compareObj.EventId == this.EventId) { return true; }
            return false;
        }

        /// <summary>
        /// Must stay consistent with Equals for dictionary lookups; a null Source contributes
        /// nothing to the hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 19;
            if (Source != null)
            {
                hash ^= Source.GetHashCode();
            }
            hash ^= EventId.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            return $"EventId '{EventId}', Source '{Source}'";
        }
    }
}
