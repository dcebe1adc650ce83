/*
 * Watches one Windows event log in two ways. A live EntryWritten handler filters each new entry by
 * level and by the suppression list, posts it to the manager REST service and then advances the
 * stored last record id for the log. A batch pull (GetRecords) queries records newer than that
 * stored id. Both paths read their filters and the record-id store from the owning
 * EventViewerManager. The listener owns the EventLog it is given: the constructor hooks its
 * events, and Dispose unhooks and disposes it.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestClient;
using NLog;
using RestModel.Model;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    public class EventViewerListener : IDisposable
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private EventLog _eventLog;
        private EventViewerManager _eventLogManager;

        public EventLog EventLog { get { return _eventLog; } }

        public EventViewerListener(EventLog eventLog, EventViewerManager eventLogManager)
        {
            _eventLog = eventLog;
            _eventLogManager = eventLogManager;
            HooKEvents();
        }

        /// <summary>
        /// Returns at most numberRecordsRetrieve unsuppressed records whose EventRecordID is above
        /// the stored id. Suppressed records are skipped and do not count toward the limit.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public DataRecordsAndMax GetRecords(int numberRecordsRetrieve)
        {
            DataRecordsAndMax dataRecordsAndMax = new DataRecordsAndMax();
            try
            {
                int? id = GetRecordId();
                // A null id (the lookup failed) or an id of 0 or less yields an empty result with
                // HasMore false, and no query is run.
                if (id.HasValue && id.Value > 0)
                {
                    string level = _eventLogManager.ConfigHandler.LevelsHandler.GetLevelQuery();

                    // The XPath filter combines the configured level clause with the record id
                    // bound. For example, a stored id of 500 selects only records 501 and later.
                    string queryList = $"<QueryList><Query Id=\"0\" Path=\"{_eventLog.Log}\">"
                         + $"<Select Path=\"{_eventLog.Log}\">"
                         + $"*[System[{level} and (EventRecordID>{id})]]"
                         + "</Select></Query></QueryList>";

                    using (EventLogReader elReader = new EventLogReader((new EventLogQuery(_eventLog.Log, PathType.LogName, queryList))))
                    {
                        int records = 0;
                        while (true)
                        {
                            using (EventRecord eventDetail = elReader.ReadEvent())
                            {
                                EventLogSupressItem supressItem = null;
                                if (eventDetail != null)
                                {
                                    supressItem = new EventLogSupressItem() { EventId = eventDetail.Id, Source = eventDetail.ProviderName };
                                }
                                // The loop reads one record past the limit. With a limit of 2, a
                                // third record, if there is one, sets HasMore and ends the loop
                                // without being added. That extra record is checked before the
                                // suppression test, so it sets HasMore even if it would have been
                                // suppressed. A limit of 0 returns no records and sets HasMore
                                // when any record exists.
                                if (eventDetail == null || records == numberRecordsRetrieve)
                                {
                                    if (eventDetail != null)
                                    {
                                        dataRecordsAndMax.HasMore = true;
                                    }

                                    break;
                                }

                                if (!_eventLogManager.ConfigHandler.SupressEventIdHandler.Contains(supressItem))
                                {
                                    ++records;
                                    EventLogAlarm eventLogAlarm = CreateEventRecordData(eventDetail);
                                    dataRecordsAndMax.Records.Add(eventLogAlarm);
                                    // MaxRecordId starts at 0 and tracks the largest RecordId
                                    // added, so callers can store it as the next starting point.
                                    if (eventLogAlarm.RecordId != null && dataRecordsAndMax.MaxRecordId < eventLogAlarm.RecordId)
                                    {
                                        try { dataRecordsAndMax.MaxRecordId = (int)eventLogAlarm.RecordId.Value; } catch (Exception ex) { log.Warn(ex, "record id is not int?? '{0}'", eventLogAlarm.RecordId.Value); }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { log.Error(ex, "error in GetRecords"); throw; }
            return dataRecordsAndMax;
        }

        public void Dispose()
        {
            if (_eventLog != null)
            {
                UnHooKEvents();
                _eventLog.Dispose();
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the lookup fails, which makes GetRecords return an
        /// empty batch.
        /// </summary>
        private int? GetRecordId()
        {
            int? answer = null;
            try
            {
                answer = _eventLogManager.EventLogFileHelper.GetLastRecordId(_eventLog.Log);
            }
            catch (Exception ex) { log.Error(ex, "error in GetRecordId"); }
            return answer;
        }

        /// <summary>
        /// EntryWritten fires only while EnableRaisingEvents is true.
        /// </summary>
        private void HooKEvents()
        {
            _eventLog.EnableRaisingEvents = true;
            _eventLog.EntryWritten += new EntryWrittenEventHandler(generalEventLog_EntryWritten);
        }

        private void UnHooKEvents()
        {
            _eventLog.EnableRaisingEvents = true;
            _eventLog.EntryWritten -= new EntryWrittenEventHandler(generalEventLog_EntryWritten);
        }

        /// <summary>
        /// Maps a record from the reader path. Keywords, time and user SID are set only when
        /// present, and TimeCreated is formatted as month/day/year with 24-hour time.
        /// </summary>
        private EventLogAlarm CreateEventRecordData(EventRecord record)
        {
            EventLogAlarm eventLogData = new EventLogAlarm();
            eventLogData.Description = record.FormatDescription();
            eventLogData.EventId = record.Id;
            eventLogData.Level = record.LevelDisplayName;
            eventLogData.LogName = _eventLog.Log;
            eventLogData.Machine = record.MachineName;
            eventLogData.OpCode = record.Opcode;
            eventLogData.OpCodeStr = record.OpcodeDisplayName;
            eventLogData.RecordId = record.RecordId;
            eventLogData.Source = record.ProviderName;            
            eventLogData.TaskCategory = record.TaskDisplayName;
            if (record.KeywordsDisplayNames != null)
            {
                eventLogData.Keywords = record.KeywordsDisplayNames.ToList();
            }
            if (record.TimeCreated != null)
            {
                eventLogData.TimeCreated = record.TimeCreated.Value.ToString("MM/dd/yyyy HH:mm:ss");
            }
            if (record.UserId != null)
            {
                eventLogData.User = record.UserId.Value;
            }
            return eventLogData;
        }

        /// <summary>
        /// Maps a classic EventLogEntry from the live notification path. EventId gets the full
        /// InstanceId, Level gets the EntryType name, and Keywords is filled from the replacement
        /// strings.
        /// </summary>
        private EventLogAlarm CreateEventRecordData(EventLogEntry entry)
        {
            EventLogAlarm eventLogData = new EventLogAlarm();
            eventLogData.Description = entry.Message;
            eventLogData.EventId = entry.InstanceId;
            eventLogData.LogName = _eventLog.Log;
            eventLogData.Machine = entry.MachineName;
            eventLogData.OpCode = entry.CategoryNumber;
            eventLogData.RecordId = entry.Index;
            eventLogData.Source = entry.Source;
            eventLogData.TaskCategory = entry.Category;
            eventLogData.User = entry.UserName;
            if (entry.ReplacementStrings != null)
            {
                eventLogData.Keywords = entry.ReplacementStrings.ToList();
            }

            eventLogData.Level = entry.EntryType.ToString();
            var date = entry.TimeGenerated;
            eventLogData.TimeCreated = date.ToString("MM/dd/yyyy HH:mm:ss");
            return eventLogData;
        }

        /// <summary>
        /// The handler is async void, so nothing awaits it and all exceptions are caught and logged
        /// here. The entry is disposed when the using block ends.
        /// </summary>
        private async void generalEventLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            try
            {
                using (e.Entry)
                {
                    EventLogSupressItem eventLogSupressItem = new EventLogSupressItem() { EventId = e.Entry.InstanceId, Source = e.Entry.Source };
                    // The suppression match uses the full InstanceId together with the Source.
                    if (_eventLogManager.ConfigHandler.LevelsHandler.IsValidLevel(e.Entry.EntryType) && !_eventLogManager.ConfigHandler.SupressEventIdHandler.Contains(eventLogSupressItem))
                    {
                        // The log line shows InstanceId masked to its low 16 bits, while the alarm
                        // that is sent carries the full value.
                        log.Info("Recieved event viewer enrty: category '{0}', enrty type '{1}', EventID '{2}', Source '{3}', ", e.Entry.Category, e.Entry.EntryType, e.Entry.InstanceId & 0xFFFFL, e.Entry.Source);

                        EventLogAlarm eventLogRecord = CreateEventRecordData(e.Entry);

                        // A new REST client is built for each entry from the current application
                        // config.
                        var managerRestClient = new ManagerRestClient(
                            new RestConfig()
                            {
                                BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl
                                ,
                                RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
                            }
                        );
                        await managerRestClient.PostEventLogAlarm(eventLogRecord);
                        // The stored record id advances only after the post completes without an
                        // exception. If posting throws, the catch logs the error and the id stays
                        // unchanged, so a later GetRecords call, whose query starts after the
                        // stored id, can still return that entry.
                        _eventLogManager.EventLogFileHelper.UpdateLogRecordId(_eventLog.Log, e.Entry.Index);
                    }
                }
            }
            catch (Exception ex) { log.Error(ex, "error in generalEventLog_EntryWritten"); }
        }
                
    }
}
