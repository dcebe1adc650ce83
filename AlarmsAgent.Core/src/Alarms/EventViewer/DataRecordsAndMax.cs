using RestModel.Model;
using System.Collections.Generic;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    /// <summary>
    /// Result of one batch read from a single event log.
    /// </summary>
    public class DataRecordsAndMax
    {
        /// <summary>
        /// EventLog record
        /// </summary>
        public List<EventLogAlarm> Records { get; set; }
        

        /// <summary>
        /// max record id detected
        /// </summary>
        public int MaxRecordId { get; set; }

        /// <summary>
        /// left log unreaded records to work
        /// </summary>
        public bool HasMore { get; set; }

        public DataRecordsAndMax()
        {
            Records = new List<EventLogAlarm>();
        }        
    }
}
