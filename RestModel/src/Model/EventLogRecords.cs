/*
 * Holds a list of event log records, which starts empty, plus a HasMore flag.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
	public class EventLogRecords
	{
		public List<EventLogAlarm> EventRecordData { get; set; }
		public bool HasMore { get; set; }

		public EventLogRecords()
		{
			EventRecordData = new List<EventLogAlarm>();
		}
	}
}
