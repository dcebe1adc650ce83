// Stand-in support for the Windows event log service: the files behind EventLog, EventLogEntry and
// EventLogReader (<state>/eventlogs/<Log>.jsonl, one JSON entry per line, and sources.json).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WindowsHost
{
    internal sealed class EventLogRecordData
    {
        public long? Index { get; set; }

        public long? InstanceId { get; set; }

        public byte? Level { get; set; }

        public EventLogEntryType? EntryType { get; set; }

        public string Source { get; set; }

        public string Message { get; set; }

        public DateTimeOffset? TimeGenerated { get; set; }

        public short? CategoryNumber { get; set; }

        public string[] ReplacementStrings { get; set; }

        public string UserName { get; set; }

        public string UserSid { get; set; }

        public string MachineName { get; set; }

        public string[] Keywords { get; set; }

        public string Task { get; set; }

        public short? Opcode { get; set; }
    }

    internal static class EventLogStore
    {
        public static string Folder
        {
            get { return HostState.PathOf("eventlogs"); }
        }

        public static string LogPath(string logName)
        {
            return Path.Combine(Folder, logName + ".jsonl");
        }

        public static string[] LogNames()
        {
            if (!Directory.Exists(Folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(Folder, "*.jsonl").Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static bool LogExists(string logName)
        {
            return !string.IsNullOrEmpty(logName) && File.Exists(LogPath(logName));
        }

        public static List<EventLogRecordData> Read(string path)
        {
            List<EventLogRecordData> records = new List<EventLogRecordData>();
            string[] lines = HostState.ReadLines(path);
            DateTimeOffset fileTime = lines.Length > 0 ? File.GetLastWriteTime(path) : DateTimeOffset.Now;
            long lastIndex = 0;
            foreach (string line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                EventLogRecordData record;
                try
                {
                    record = JsonSerializer.Deserialize<EventLogRecordData>(line, HostState.JsonLineOptions);
                }
                catch (JsonException)
                {
                    continue;
                }
                if (record == null)
                {
                    continue;
                }
                record.Index ??= lastIndex + 1;
                lastIndex = record.Index.Value;
                record.InstanceId ??= 0;
                record.TimeGenerated ??= fileTime;
                record.CategoryNumber ??= 0;
                record.Source ??= "";
                record.Message ??= "";
                record.MachineName ??= Environment.MachineName;
                record.ReplacementStrings ??= new string[0];
                record.EntryType ??= record.Level == 1 || record.Level == 2 ? EventLogEntryType.Error
                    : record.Level == 3 ? EventLogEntryType.Warning : EventLogEntryType.Information;
                records.Add(record);
            }
            return records;
        }

        public static EventLogRecordData Append(string logName, EventLogRecordData record)
        {
            lock (HostState.Lock)
            {
                EnsureFolder();
                string path = LogPath(logName);
                record.Index = Read(path).Select(r => r.Index.Value).DefaultIfEmpty(0).Max() + 1;
                File.AppendAllText(path, JsonSerializer.Serialize(record, HostState.JsonLineOptions) + Environment.NewLine);
                return record;
            }
        }

        public static Dictionary<string, string> Sources()
        {
            Dictionary<string, string> sources = HostState.ReadJson<Dictionary<string, string>>(Path.Combine(Folder, "sources.json"));
            return new Dictionary<string, string>(sources, StringComparer.OrdinalIgnoreCase);
        }

        public static void RegisterSource(string source, string logName)
        {
            lock (HostState.Lock)
            {
                EnsureFolder();
                Dictionary<string, string> sources = Sources();
                sources[source] = logName;
                HostState.WriteJson(Path.Combine(Folder, "sources.json"), sources);
                if (!File.Exists(LogPath(logName)))
                {
                    File.WriteAllText(LogPath(logName), "");
                }
            }
        }

        private static void EnsureFolder()
        {
            Directory.CreateDirectory(Folder);
            foreach (string logName in new[] { "Application", "System" })
            {
                if (!File.Exists(LogPath(logName)))
                {
                    File.WriteAllText(LogPath(logName), "");
                }
            }
        }
    }
}
