// Stand-in for System.Diagnostics.EventLog (Windows event log service): logs are the files
// <state>/eventlogs/<Log>.jsonl, sources are registered in <state>/eventlogs/sources.json, and
// EntryWritten is raised by polling the log file while EnableRaisingEvents is true.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsHost;

namespace System.Diagnostics
{
    public class EventLog : IDisposable
    {
        private const int PollMilliseconds = 250;

        private readonly string _log;
        private readonly object _pollLock = new object();
        private Timer _timer;
        private long _lastSeenIndex;
        private bool _polling;

        public EventLog()
            : this("", ".", "")
        {
        }

        public EventLog(string logName)
            : this(logName, ".", "")
        {
        }

        public EventLog(string logName, string machineName, string source)
        {
            _log = logName ?? "";
            MachineName = string.IsNullOrEmpty(machineName) ? "." : machineName;
            Source = source ?? "";
        }

        public event EntryWrittenEventHandler EntryWritten;

        public string Log
        {
            get { return _log.Length == 0 && Source.Length > 0 ? LogNameFromSourceName(Source, MachineName) : _log; }
        }

        public string Source { get; }

        public string MachineName { get; }

        public IReadOnlyList<EventLogEntry> Entries
        {
            get { return ReadEntries(Log).Select(r => new EventLogEntry(r)).ToList(); }
        }

        public bool EnableRaisingEvents
        {
            get
            {
                lock (_pollLock)
                {
                    return _timer != null;
                }
            }
            set
            {
                lock (_pollLock)
                {
                    if (value && _timer == null)
                    {
                        _lastSeenIndex = ReadEntries(Log).Select(r => r.Index.Value).DefaultIfEmpty(0).Max();
                        _timer = new Timer(_ => Poll(), null, PollMilliseconds, PollMilliseconds);
                    }
                    else if (!value && _timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        public static EventLog[] GetEventLogs()
        {
            return EventLogStore.LogNames().Select(n => new EventLog(n)).ToArray();
        }

        public static bool Exists(string logName)
        {
            return EventLogStore.LogExists(logName);
        }

        public static bool SourceExists(string source)
        {
            return !string.IsNullOrEmpty(source) && EventLogStore.Sources().ContainsKey(source);
        }

        public static void CreateEventSource(string source, string logName)
        {
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentException("Must specify value for source.", nameof(source));
            }
            if (SourceExists(source))
            {
                throw new ArgumentException($"Source {source} already exists on the local computer.");
            }
            EventLogStore.RegisterSource(source, string.IsNullOrEmpty(logName) ? "Application" : logName);
        }

        public static string LogNameFromSourceName(string source, string machineName)
        {
            string logName;
            return source != null && EventLogStore.Sources().TryGetValue(source, out logName) ? logName : "";
        }

        public static void WriteEntry(string source, string message)
        {
            WriteEntry(source, message, EventLogEntryType.Information, 0, 0);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            WriteEntry(source, message, type, 0, 0);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
        {
            WriteEntry(source, message, type, eventID, 0);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID, short category)
        {
            using (EventLog eventLog = new EventLog("", ".", source))
            {
                eventLog.WriteEntry(message, type, eventID, category);
            }
        }

        public void WriteEntry(string message)
        {
            WriteEntry(message, EventLogEntryType.Information, 0, 0);
        }

        public void WriteEntry(string message, EventLogEntryType type)
        {
            WriteEntry(message, type, 0, 0);
        }

        public void WriteEntry(string message, EventLogEntryType type, int eventID)
        {
            WriteEntry(message, type, eventID, 0);
        }

        public void WriteEntry(string message, EventLogEntryType type, int eventID, short category)
        {
            if (string.IsNullOrEmpty(Source))
            {
                throw new ArgumentException("Source property was not set before writing to the event log.");
            }
            string logName = LogNameFromSourceName(Source, MachineName);
            if (logName.Length == 0)
            {
                logName = _log.Length > 0 ? _log : "Application";
                EventLogStore.RegisterSource(Source, logName);
            }
            EventLogStore.Append(logName, new EventLogRecordData
            {
                InstanceId = eventID,
                EntryType = type,
                Source = Source,
                Message = message ?? "",
                TimeGenerated = DateTimeOffset.Now,
                CategoryNumber = category,
                ReplacementStrings = new[] { message ?? "" },
                MachineName = Environment.MachineName
            });
        }

        public void Dispose()
        {
            EnableRaisingEvents = false;
        }

        private static List<EventLogRecordData> ReadEntries(string logName)
        {
            if (string.IsNullOrEmpty(logName))
            {
                throw new ArgumentException("Log property is not set (zero-length string).");
            }
            return EventLogStore.Read(EventLogStore.LogPath(logName));
        }

        private void Poll()
        {
            lock (_pollLock)
            {
                if (_polling || _timer == null)
                {
                    return;
                }
                _polling = true;
            }
            try
            {
                List<EventLogRecordData> records;
                try
                {
                    records = ReadEntries(Log);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return;
                }
                foreach (EventLogRecordData record in records.Where(r => r.Index > _lastSeenIndex).OrderBy(r => r.Index))
                {
                    if (!EnableRaisingEvents)
                    {
                        break;
                    }
                    _lastSeenIndex = record.Index.Value;
                    EntryWritten?.Invoke(this, new EntryWrittenEventArgs(new EventLogEntry(record)));
                }
            }
            finally
            {
                lock (_pollLock)
                {
                    _polling = false;
                }
            }
        }
    }
}
