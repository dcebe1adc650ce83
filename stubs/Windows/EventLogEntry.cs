// Stand-in for System.Diagnostics.EventLogEntry (one entry of a Windows event log), built from a line
// of <state>/eventlogs/<Log>.jsonl.

using System;
using WindowsHost;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        FailureAudit = 16
    }

    public delegate void EntryWrittenEventHandler(object sender, EntryWrittenEventArgs e);

    public class EntryWrittenEventArgs : EventArgs
    {
        internal EntryWrittenEventArgs(EventLogEntry entry)
        {
            Entry = entry;
        }

        public EventLogEntry Entry { get; }
    }

    public class EventLogEntry : IDisposable
    {
        internal EventLogEntry(EventLogRecordData record)
        {
            Index = (int)record.Index.Value;
            InstanceId = record.InstanceId.Value;
            Source = record.Source;
            Message = record.Message;
            EntryType = record.EntryType.Value;
            TimeGenerated = record.TimeGenerated.Value.LocalDateTime;
            CategoryNumber = record.CategoryNumber.Value;
            ReplacementStrings = record.ReplacementStrings;
            UserName = record.UserName;
            MachineName = record.MachineName;
        }

        public int Index { get; }

        public long InstanceId { get; }

        public int EventID
        {
            get { return (int)(InstanceId & 0xFFFF); }
        }

        public string Source { get; }

        public string Message { get; }

        public EventLogEntryType EntryType { get; }

        public DateTime TimeGenerated { get; }

        public DateTime TimeWritten
        {
            get { return TimeGenerated; }
        }

        public string Category
        {
            get { return CategoryNumber == 0 ? "None" : "(" + CategoryNumber + ")"; }
        }

        public short CategoryNumber { get; }

        public string[] ReplacementStrings { get; }

        public string UserName { get; }

        public string MachineName { get; }

        public void Dispose()
        {
        }
    }
}
