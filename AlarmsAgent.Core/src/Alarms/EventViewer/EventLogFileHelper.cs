/*
 * Tracks, for each event log name, the highest event record id seen, and keeps it across restarts
 * in a history file. Init loads "name,id" lines from that file into a dictionary.
 * UpdateLogRecordId raises a stored id and rewrites the whole file, and GetLastRecordId reads an
 * id back. The dictionary and the file are used under one lock object. Init should run before any
 * update: an entry added earlier would make the matching line in the file throw on Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlarmsAgent.Common.Config;
using NLog;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    public class EventLogFileHelper
    {
        /// <summary>
        /// Relative path, so the file is resolved against the process working directory.
        /// </summary>
        private const string c_eventViewerHistFileName = @"~EventLogHistory";

        static Logger log = LogManager.GetCurrentClassLogger();

        private object _sync;
        private Dictionary<string, int> _eventLogsLastRecordIdDic;

        public EventLogFileHelper()
        {
            this._sync = new object();
            this._eventLogsLastRecordIdDic = new Dictionary<string, int>();
        }

        public void Init()
        {
            lock (this._sync)
            {
                if (File.Exists(c_eventViewerHistFileName))
                {
                    string[] lines = File.ReadAllLines(c_eventViewerHistFileName);
                    if (lines != null)
                    {
                        foreach (var item in lines)
                        {
                            var parts = item.Split(',');
                            // Lines that do not split into exactly two fields are skipped, such as
                            // blank lines or names containing a comma.
                            if (parts != null && parts.Length == 2)
                            {
                                if (!string.IsNullOrEmpty(parts[0]) && !string.IsNullOrEmpty(parts[1]))
                                {
                                    string partname = parts[0].Trim();
                                    // Convert.ToInt32 throws on non-numeric text and Add throws on
                                    // a name already present. Init does not catch either, so the
                                    // exception reaches its caller and the remaining lines are not
                                    // loaded.
                                    int partRecordId = Convert.ToInt32(parts[1].Trim());
                                    this._eventLogsLastRecordIdDic.Add(partname, partRecordId);
                                }
                            }
                        }
                    }
                }
            }
        }

        public void Clean()
        {
            // Only the in-memory map is emptied; the history file stays as it is and Init would
            // load it again.
            this._eventLogsLastRecordIdDic.Clear();
        }

        /// <summary>
        /// Returns null when the log has no stored id, for example on a first run with no history
        /// file.
        /// </summary>
        public int? GetLastRecordId(string logName)
        {
            int? retVal = null;

            try
            {
                lock (this._sync)
                {
                    int eventId;
                    if (this._eventLogsLastRecordIdDic.TryGetValue(logName, out eventId))
                    {
                        retVal = eventId;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetLastRecordId");
            }
            return retVal;
        }

        public void UpdateLogRecordId(string logName, int eventRecordId)
        {
            try
            {
                lock (this._sync)
                {
                    // The file is rewritten only when the stored id actually changed, so repeated
                    // or older ids cause no disk write.
                    bool wasUpdated = UpdateRecordDic(logName, eventRecordId);
                    if (wasUpdated)
                    {
                        WriteRecordIdsToFile();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "UpdateLogRecordId");
            }
        }

        private void WriteRecordIdsToFile()
        {
            string[] lines = new string[this._eventLogsLastRecordIdDic.Count];
            int counter = 0;
            foreach (var item in this._eventLogsLastRecordIdDic)
            {
                string line = item.Key + "," + item.Value;
                lines[counter] = line;
                counter++;
            }

            // Overwrites the file with one "name,id" line per entry, in the format Init parses.
            File.WriteAllLines(c_eventViewerHistFileName, lines);
        }

        private bool UpdateRecordDic(string logName, int eventRecordId)
        {
            bool wasChange = false;
            int currentRecordId;
            bool isFound = this._eventLogsLastRecordIdDic.TryGetValue(logName, out currentRecordId);
            // Ids only move forward: with 100 stored, 90 is ignored and returns false, while 150
            // replaces it. An unknown name is always added.
            if ((isFound && eventRecordId > currentRecordId) || !isFound)
            {
                wasChange = true;
                this._eventLogsLastRecordIdDic[logName] = eventRecordId;
            }
            return wasChange;
        }

    }
}
