/*
 * Data shapes for alarm reporting: event log entries and pages of them, general alarms, and
 * performance counter thresholds with sampled values. Classes that hold lists create them empty in
 * their constructors, so callers can add items straight away.
 */
using System;
using System.Collections.Generic;

namespace RestModel.Model
{
    public class EventLogPastHoursAlarm
    {
        public ESeverityType Severity { get; set; }
    }

    public class EventLogAlarm
    {
        public string TimeCreated { get; set; }
        public long EventId { get; set; }
        /// <summary>
        /// RecordId and OpCode are nullable, so a record without them carries null rather than
        /// zero.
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
        public List<String> Keywords { get; set; }

        public EventLogAlarm()
        {
            Keywords = new List<string>();
        }
    }

    public class EventLogRecords
    {
        public List<EventLogAlarm> EventRecordData { get; set; }
        public bool HasMore { get; set; }

        public EventLogRecords()
        {
            EventRecordData = new List<EventLogAlarm>();
        }
    }

    public class GeneralAlarmItem
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string Text { get; set; }
        public ESeverityType Severity { get; set; }
        public DateTime AlarmTime { get; set; }
    }

    public class GeneralAlarms
    {
        /// <summary>
        /// Unlike the other list holders here, no constructor fills this list, so it stays null
        /// until assigned.
        /// </summary>
        public List<GeneralAlarmItem> General { get; set; }
    }

    public class PerformanceCounterAlarm
    {
        public List<PerformanceCounterModel> PerformanceCounters { get; set; }

        public PerformanceCounterAlarm()
        {
            PerformanceCounters = new List<PerformanceCounterModel>();
        }
    }

    public class PerformanceCounterModel
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public string CounterName { get; set; }
        /// <summary>
        /// Threshold and SampleValue are both float, so a sample can be compared with its threshold
        /// directly. AlertWhen is free text, not an enum.
        /// </summary>
        public float Threshold { get; set; }
        public string AlertWhen { get; set; }
        public ESeverityType Severity { get; set; }
        public string Type { get; set; }
        public float SampleValue { get; set; }
        public string Desc { get; set; }
    }
}
