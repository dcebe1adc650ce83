/*
 * Polls the system event logs on a timer and reports one overall severity to the manager over
 * REST. Init loads the level, log and ignore settings into the config handler, then picks the
 * logs, then starts the timer. Each tick refreshes the log set, queries every log on its own pool
 * task for matching events created within the configured past hours, and keeps the most severe
 * level found. That level maps to a colour, which is posted only when it differs from the last
 * colour posted. Dispose releases the logs and timer and resets this state so Init can run again.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestClient;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    /// <summary>
    /// Handle a single 'past hours' alarm, a task is checking every interval
    /// </summary>
    public class EventViewerPastHoursManager : EventViewerManagerBase, IDisposable, IAlarm
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by log name; this class owns the stored EventLog instances and disposes them in
        /// Dispose(bool).
        /// </summary>
        private Dictionary<string, EventLog> _eventLogs;        
        /// <summary>
        /// The last severity posted successfully. A check that finds nothing maps to unknowen,
        /// which equals the start value, so nothing is posted.
        /// </summary>
        private ESeverityType _currentSeverity;
        /// <summary>
        /// Keys are EventRecord level numbers; a lower number is more severe, so the minimum found
        /// drives the colour.
        /// </summary>
        private Dictionary<byte, ESeverityType> _severityLevelPairs = new Dictionary<byte, ESeverityType>()
        {
            // see enum StandardEventLevel
            { 1, ESeverityType.red },    // Critical
            { 2, ESeverityType.red },    // Error
            { 3, ESeverityType.orange }, // Warning
            { 4, ESeverityType.green },  // not care about it
        };
        /// <summary>
        /// Set to 1 through Interlocked while a check runs, so overlapping timer ticks skip instead
        /// of running twice.
        /// </summary>
        private int _alreadyRunning;


        public EventViewerPastHoursManager()
        {
            _eventLogs = new Dictionary<string, EventLog>();
            // Starts at unknowen, so the first post happens only once a mapped level is found.
            _currentSeverity = ESeverityType.unknowen;
        }

        public void SetOnOff(bool isOn)
        {
            // Only changes the config flag; it does not start or stop the timer.
            Controller.AlarmsConfig.eventViewerPastHours.isOn = isOn;
        }

        public bool IsOn()
        {
            return Controller.AlarmsConfig.eventViewerPastHours.isOn;
        }

        public override void Init()
        {
            try
            {
                // Must run before InitEventLogs, because log selection reads the registered log
                // list loaded here.
                _configHandler.Init(Controller.AlarmsConfig.eventViewerPastHours.eventLevel, Controller.AlarmsConfig.eventViewerPastHours.eventTypesList, Controller.AlarmsConfig.eventViewerPastHours.ignoreList);
                InitEventLogs();
                InitTimer();
                log.Info("Alarm '{0}' initiated successfully", EAlarams.EventViewerPastHours);
            }
            catch (Exception ex) { log.Error(ex, "error in Init"); throw; }
        }

        public override void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (Exception ex) { log.Error(ex, "error in Dispose"); }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    foreach (var pair in _eventLogs)
                    {
                        if (pair.Value != null) { pair.Value.Dispose(); }
                    }
                }
                catch (Exception ex) { log.Error(ex, "error in Disposing events logs"); }
                try
                {
                    StopTimer();
                }
                catch (Exception ex) { log.Error(ex, "error in cleaning Timer"); }

                _currentSeverity = ESeverityType.unknowen;
                _eventLogs.Clear();
                _configHandler.Clean();
                log.Info("Alarm '{0}' stopped successfully", EAlarams.EventViewerPastHours);
            }
        }

        /// <summary>
        /// Unlike the listener manager, this stores the EventLog itself and disposes only instances
        /// that are not kept.
        /// </summary>
        protected override void InitEventLogs()
        {
            // Each returned instance is either stored in _eventLogs or disposed below, so none is
            // left open.
            EventLog[] systemEventLogs = EventLog.GetEventLogs();
            if (systemEventLogs != null)
            {
                List<EventLog> listEventToDispose = new List<EventLog>();
                foreach (EventLog systemLog in systemEventLogs)
                {
                    // An empty registered list selects every system log.
                    if (_configHandler.RegisteredEventLogHandler.IsEmpty() || _configHandler.RegisteredEventLogHandler.Contains(systemLog.Log))
                    {
                        // A name already stored keeps its first instance. On the second tick, a
                        // fresh "System" instance finds "System" stored and goes to the dispose
                        // list.
                        if (!_eventLogs.ContainsKey(systemLog.Log))
                        {
                            log.Info("event log '{0}' registered for past hours alarm.", systemLog.Log);
                            _eventLogs.Add(systemLog.Log, systemLog);
                            continue;
                        }
                    }
                    listEventToDispose.Add(systemLog);
                }
                // Each disposal has its own try, so one failure does not leave the rest open.
                for (int i = 0; i < listEventToDispose.Count; i++)
                {
                    try
                    {
                        listEventToDispose[i].Dispose();
                    }
                    catch (Exception ex) { log.Error(ex, "error in eventToDispose[i].Dispose()"); }
                }
            }
        }

        protected override void InitTimer()
        {
            // The interval is in seconds; a check longer than one interval makes the next tick log
            // a warning and skip.
            _timer = new System.Timers.Timer(new TimeSpan(0, 0, Controller.AlarmsConfig.eventViewerPastHours.pollingIntervalSeconds).TotalMilliseconds);
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            _timer.Start();
        }

        private async Task CheckPastHoursAlarm()
        {
            // CompareExchange writes 1 only when the value is 0 and returns the old value, so a
            // result of 0 means this call took the guard.
            if (Interlocked.CompareExchange(ref _alreadyRunning, 1, 0) == 0)
            {
                try
                {
                    // Called without a lock; only a single check runs at a time, guarded by
                    // _alreadyRunning.
                    InitEventLogs();
                    // One task per log; the logs are read in parallel on the thread pool.
                    List<Task<byte?>> tasks = new List<Task<byte?>>();
                    foreach (var eventLog in _eventLogs.Values)
                    {
                        Task<byte?> task = CheckPastHoursErrorsAsync(eventLog);                        
                        tasks.Add(task);
                    }
                    // CheckPastHoursErrors catches its own errors and returns null, so one failing
                    // log does not stop the others from counting.
                    await Task.WhenAll(tasks);
                    byte? minLevel = null;
                    foreach (Task<byte?> task in tasks)
                    {
                        // Keeps the smallest non-null level across logs; logs with no match or
                        // with an error return null and are ignored.
                        if ((minLevel == null && task.Result != null) || (minLevel != null && task.Result != null && (task.Result < minLevel)))
                        {
                            minLevel = task.Result;
                        }
                    }
                    // For example, logs returning 3, null and 2 give minLevel 2, which maps to
                    // red.
                    ESeverityType severity = GetSeverity(minLevel);
                    // The manager is notified only on a change, and _currentSeverity is updated
                    // only after a successful post, so a failed post is retried next tick.
                    if (_currentSeverity != severity)
                    {
                        log.Info("{0} : state changed {1} ====> {2}", EAlarams.EventViewerPastHours, _currentSeverity, severity);
                        // Only the severity is sent, not the matching events.
                        var eventLogPastHoursAlarm = new EventLogPastHoursAlarm() { Severity = severity };
                        var managerRestClient = new ManagerRestClient(
                            new RestConfig()
                            {
                                BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl
                                ,
                                RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
                            }
                        );
                        await managerRestClient.PostEventLogPastHoursAlarm(eventLogPastHoursAlarm);
                        _currentSeverity = severity;
                    }
                }
                catch (Exception ex) { log.Error(ex, "error in CheckPastHoursAlarm"); }
                finally { _alreadyRunning = 0; }
            }
            else
            {
                // An overlapping tick is dropped, not queued; the next timer tick tries again.
                log.Warn("EventLog 'Past Hours' alarm check is already running...");
            }
        }

        /// <summary>
        /// Null or an unmapped level gives unknowen.
        /// </summary>
        private ESeverityType GetSeverity(byte? minLevel)
        {
            ESeverityType answer = ESeverityType.unknowen;
            // Levels outside the map, such as 0 or 5, fall through to unknowen, as does null.
            if (minLevel != null && _severityLevelPairs.ContainsKey(minLevel.Value))
            {
                _severityLevelPairs.TryGetValue(minLevel.Value, out answer);
            }
            return answer;
        }

        private async Task<byte?> CheckPastHoursErrorsAsync(EventLog eventLog)
        {
            try
            {
                // Task.Run moves the blocking reader loop off the caller, so the logs can be read
                // at the same time.
                return await Task.Run(() => { return CheckPastHoursErrors(eventLog); });
            }
            catch (Exception ex) { log.Error(ex, "error in CheckPastHoursErrorsAsync"); throw; }
        }

        private byte? CheckPastHoursErrors(EventLog eventLog)
        {
            // Stays null when no event matches or the read fails.
            byte? minLevel = null;
            try
            {
                // Used as a set of distinct levels found; the values are never read.
                Dictionary<byte, string> results = new Dictionary<byte, string>();
                // The numeric level predicate is spliced into the XPath and must be valid inside
                // System[...].
                string level = _configHandler.LevelsHandler.GetNumberLevelQuery();
                // pastHours is converted to milliseconds for timediff, e.g. 24 hours gives
                // 86400000.
                long timeDiff = Controller.AlarmsConfig.eventViewerPastHours.pastHours * 60L * 60L * 1000L;
                // The query is XML, so the less-than sign is escaped as &lt;. timediff gives the
                // age of each event in milliseconds, so only events no older than timeDiff match.
                string queryList = $"<QueryList><Query Id=\"0\" Path=\"{eventLog.Log}\">"
                     + $"<Select Path=\"{eventLog.Log}\">"
                     + $"*[System[{level} and TimeCreated[timediff(@SystemTime) &lt;= {timeDiff}]]]"
                     + "</Select></Query></QueryList>";
                using (EventLogReader elReader = new EventLogReader((new EventLogQuery(eventLog.Log, PathType.LogName, queryList))))
                {
                    while (true)
                    {
                        using (EventRecord eventDetail = elReader.ReadEvent())
                        {
                            if (eventDetail == null)
                            {
                                break;
                            }
                            EventLogSupressItem eventLogSupressItem = new EventLogSupressItem() { EventId = eventDetail.Id, Source = eventDetail.ProviderName };
                            if (!_configHandler.SupressEventIdHandler.Contains(eventLogSupressItem))
                            {
                                // Events with no level are skipped, and the level is checked again
                                // against the configured levels after the query.
                                if (eventDetail.Level != null && _configHandler.LevelsHandler.IsValidLevel(eventDetail.Level.Value))
                                {
                                    // Only the key matters; repeated levels overwrite the same
                                    // entry.
                                    results[eventDetail.Level.Value] = null;
                                    // Level 1 is already the minimum possible in the map, so
                                    // reading can stop.
                                    if (eventDetail.Level.Value == 1)
                                    {
                                        // found a process in red, no reason to read any more logs...
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (results.Count > 0)
                {
                    // The smallest level is the most severe. For example, found levels {3, 2}
                    // return 2.
                    minLevel = results.Keys.Min();
                }
            }
            catch (Exception ex) { log.Error(ex, "error in CheckPastHoursErrors"); }
            return minLevel;
        }

        private void StopTimer()
        {
            if (_timer != null)
            {
                // Unsubscribing before Stop and Dispose keeps the handler from running again on
                // this timer.
                _timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                _timer.Stop();
                _timer.Dispose();
            }
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Not awaited, so Elapsed returns at once and overlap is prevented only by
                // _alreadyRunning. The continuation logs only when the task faults; most errors
                // are already caught inside CheckPastHoursAlarm.
                CheckPastHoursAlarm().ContinueWith(task => log.Error(task.Exception, "CheckPastHoursAlarm ended with errors"), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                // Only a synchronous throw from starting the check reaches this catch.
                log.Error(ex, "error in _timer_Elapsed");
            }
        }
    }
}
