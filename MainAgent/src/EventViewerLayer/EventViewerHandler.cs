using MainAgent.Config;
using MainAgent.Model.Cache;
using MainAgent.ServerLogic;
using Newtonsoft.Json;
using NLog;
using RestModel.Model;
using System;
using System.Diagnostics;
using System.IO;

namespace MainAgent.EventViewerLayer
{
    /// <summary>
    /// Writes each alarm and event to the Windows event log when useEventViewer is on; the log,
    /// source and event ids come from Config/EventViewer.json.
    /// </summary>
    public class EventViewerHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile EventViewerHandler _instance = null;
        private static readonly object _syncRoot = new object();

        private EventViewerConfig _config;

        public static EventViewerHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            log.Info("EventViewerHandler: Starting...");
                            _instance = new EventViewerHandler();
                        }
                    }
                }
                return _instance;
            }
        }

        public void Init()
        {
            if (!AppConfig.Instance.SystemConfig.useEventViewer)
            {
                log.Info("EventViewerHandler: the event viewer is not used");
                return;
            }

            string configFile = Path.Combine(ServerLogicDefs.ConfigFolder, ServerLogicDefs.EventViewerConfigFileName);
            try
            {
                _config = JsonConvert.DeserializeObject<EventViewerConfig>(File.ReadAllText(configFile));
                if (!EventLog.SourceExists(_config.Source))
                {
                    EventLog.CreateEventSource(_config.Source, _config.LogName);
                }
                log.Info("EventViewerHandler: writing to log '{0}' as '{1}'", _config.LogName, _config.Source);
            }
            catch (Exception ex)
            {
                _config = null;
                log.Error(ex, "EventViewerHandler: failed to read {0}", configFile);
            }
        }

        public void SendTrap(TrapData trap)
        {
            if (_config == null || !AppConfig.Instance.SystemConfig.useEventViewer)
            {
                return;
            }

            try
            {
                string message = string.Format("{0} ({1}): {2}\nSeverity: {3}\nSource: {4}", trap.IsAlarm ? "Alarm" : "Event", trap.Name, trap.Text, trap.Severity, trap.Source);
                int eventId = !trap.IsAlarm ? _config.EventEventId : trap.Severity == ESeverityType.Cleared ? _config.ClearEventId : _config.AlarmEventId;
                EventLog.WriteEntry(_config.Source, message, GetEntryType(trap.Severity), eventId);
            }
            catch (Exception ex)
            {
                log.Error(ex, "EventViewerHandler: failed to write {0}", trap);
            }
        }

        private static EventLogEntryType GetEntryType(ESeverityType severity)
        {
            switch (severity)
            {
                case ESeverityType.Critical:
                case ESeverityType.Major:
                    return EventLogEntryType.Error;
                case ESeverityType.Minor:
                case ESeverityType.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }

        private class EventViewerConfig
        {
            public string LogName { get; set; }
            public string Source { get; set; }
            public int AlarmEventId { get; set; }
            public int ClearEventId { get; set; }
            public int EventEventId { get; set; }
        }
    }
}
