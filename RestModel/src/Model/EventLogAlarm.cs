/*
 * Carries one event log record's fields as plain properties; Keywords starts as an empty list
 * rather than null.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
	public class EventLogAlarm
	{
		public string TimeCreated { get; set; }
		public long EventId { get; set; }
		/// <summary>
		/// RecordId and OpCode are nullable, so a record can lack them, unlike EventId, which
		/// defaults to 0.
		/// </summary>
		public long? RecordId { get; set; }
		public string Description { get; set; }
		public string Level { get; set; }
		public string Source { get; set; }
		public string LogName { get; set; }
		public string Machine { get; set; }
		public string User { get; set; }
		public short? OpCode { get; set; }
		public string OpCodeStr { get; set; }
		public string TaskCategory { get; set; }
		public List<string> Keywords { get; set; }

		public EventLogAlarm()
		{
			Keywords = new List<string>();
		}
	}
}
