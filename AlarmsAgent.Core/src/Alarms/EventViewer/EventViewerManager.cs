/*
 * Keeps a map of EventViewerListener objects keyed by log name and serves batch reads across them.
 * Init loads the record-id store and the filter config, creates listeners for matching system
 * logs, and then starts a timer that repeats that scan to pick up logs that appear later. A batch
 * read snapshots the map under _sync, which is the same lock the timer holds while rescanning. It
 * then splits maxResponseSize evenly per listener and reads the logs in parallel into a concurrent
 * dictionary. Dispose tears down the listeners, the timer, the store and the config.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestClient;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    public class EventViewerManager : EventViewerManagerBase, IDisposable, IAlarm
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by the EventLog.Log name, and each listener owns its EventLog. InitEventLogs
        /// changes this map, and batch readers see it only through GetEventLogsCopy.
        /// </summary>
        private Dictionary<string, EventViewerListener> _eventLogs;
        private EventLogFileHelper _eventLogFileHelper;
        /// <summary>
        /// Guards _eventLogs between the timer's rescans and the snapshots taken for batch reads.
        /// </summary>
        private object _sync;

        public EventLogFileHelper EventLogFileHelper { get { return _eventLogFileHelper; } }

        public EventViewerManager()
        {
            _eventLogs = new Dictionary<string, EventViewerListener>();
            _eventLogFileHelper = new EventLogFileHelper();
            _sync = new object();
        }

        /// <summary>
        /// Only writes the shared config flag. It does not start or stop listeners or the timer
        /// here.
        /// </summary>
        public void SetOnOff(bool isOn)
        {
            Controller.AlarmsConfig.eventViewer.isOn = isOn;
        }

        public bool IsOn()
        {
            return Controller.AlarmsConfig.eventViewer.isOn;
        }

        /// <summary>
        /// The order matters. Config must be loaded before InitEventLogs, because the
        /// registered-log filter and the levels used by listeners come from it. The timer starts
        /// last, so its locked rescans begin only after the first, unlocked scan. Errors are logged
        /// and rethrown.
        /// </summary>
        public override void Init()
        {
            try
            {
                this.EventLogFileHelper.Init();
                _configHandler.Init(Controller.AlarmsConfig.eventViewer.eventLevel, Controller.AlarmsConfig.eventViewer.eventTypesList, Controller.AlarmsConfig.eventViewer.ignoreList);
                InitEventLogs();
                InitTimer();
                log.Info("Alarm '{0}' initiated successfully", EAlarams.EventViewer);
            }
            catch (Exception ex) { log.Error(ex, "error in Init"); throw; }
        }

        public async Task<ConcurrentDictionary<string, DataRecordsAndMax>> GetRecordsFromLogsAsync()
        {
            ConcurrentDictionary<string, DataRecordsAndMax> answer = new ConcurrentDictionary<string, DataRecordsAndMax>();
            try
            {
                Dictionary<string, EventViewerListener> eventLogsCopy = GetEventLogsCopy();
                if (eventLogsCopy.Count > 0)
                {
                    // Integer division gives each log its share. For example, a maxResponseSize of
                    // 100 with 3 listeners gives 33 per log. If maxResponseSize is smaller than
                    // the listener count, the share is 0.
                    int numberRecordsPerLogs = Controller.AlarmsConfig.eventViewer.maxResponseSize / eventLogsCopy.Count;
                    List<Task> tasks = new List<Task>();
                    foreach (var eventLogPair in eventLogsCopy)
                    {
                        // GetRecords swallows per-log failures, so a log that fails is missing
                        // from the result instead of failing the whole call.
                        tasks.Add(Task.Run(() => { GetRecords(answer, eventLogPair.Value, numberRecordsPerLogs); }));
                    }
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception ex) { log.Error(ex, "error in GetRecordsFromAllLogsAsync"); throw; }
            return answer;
        }

        /// <summary>
        /// Reads only the logs whose names are keys in eventLogs, and the dictionary's values are
        /// ignored. Names with no listener are skipped.
        /// </summary>
        public async Task<ConcurrentDictionary<string, DataRecordsAndMax>> GetRecordsFromLogsAsync(Dictionary<string, string> eventLogs)
        {
            ConcurrentDictionary<string, DataRecordsAndMax> answer = new ConcurrentDictionary<string, DataRecordsAndMax>();
            try
            {
                Dictionary<string, EventViewerListener> eventLogsCopy = GetEventLogsCopy();
                if (eventLogsCopy.Count > 0)
                {
                    // The share divides by all listeners, not only the requested ones. For
                    // example, 100 with 4 listeners and 2 requested gives each requested log 25.
                    int numberRecordsPerLogs = Controller.AlarmsConfig.eventViewer.maxResponseSize / eventLogsCopy.Count;
                    List<Task> tasks = new List<Task>();
                    foreach (var eventLogPair in eventLogsCopy)
                    {
                        if (eventLogs.ContainsKey(eventLogPair.Key))
                        {
                            tasks.Add(Task.Run(() => { GetRecords(answer, eventLogPair.Value, numberRecordsPerLogs); }));
                        }
                    }
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception ex) { log.Error(ex, "error in GetRecordsFromAllLogsAsync"); throw; }
            return answer;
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

        /// <summary>
        /// Each step is guarded separately, so one failure does not stop the rest. Listeners are
        /// disposed first, which unhooks and closes their logs.
        /// </summary>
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
                _eventLogFileHelper.Clean();
                _eventLogs.Clear();
                _configHandler.Clean();
                log.Info("Alarm '{0}' stopped successfully", EAlarams.EventViewer);
            }
        }

        /// <summary>
        /// Accepts a system log when the registered list is empty, which means all logs, or when
        /// the list names it, and only if the log is not already tracked. Every other EventLog
        /// instance is disposed, including fresh copies of logs already tracked, because the
        /// existing listener keeps its own instance.
        /// </summary>
        protected override void InitEventLogs()
        {
            EventLog[] systemEventLogs = EventLog.GetEventLogs();
            if (systemEventLogs != null)
            {
                List<EventLog> listEventToDispose = new List<EventLog>();
                foreach (EventLog systemLog in systemEventLogs)
                {
                    if (_configHandler.RegisteredEventLogHandler.IsEmpty() || _configHandler.RegisteredEventLogHandler.Contains(systemLog.Log))
                    {
                        if (!_eventLogs.ContainsKey(systemLog.Log))
                        {
                            log.Info("start waiting to written logs from event log '{0}'", systemLog.Log);
                            EventViewerListener eventLogListener = new EventViewerListener(systemLog, this);
                            _eventLogs.Add(systemLog.Log, eventLogListener);
                            continue;
                        }
                    }
                    listEventToDispose.Add(systemLog);
                }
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
            // The interval is converted from minutes to milliseconds, for example 5 minutes gives
            // 300000. The timer is auto-reset by default, so it fires repeatedly.
            _timer = new System.Timers.Timer(new TimeSpan(0, AppConfig.Instance.SystemConfig.EventLogsInitCheckTimerMinutesInterval, 0).TotalMilliseconds);
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            _timer.Start();
        }

        private void GetRecords(ConcurrentDictionary<string, DataRecordsAndMax> answerDic, EventViewerListener eventViewverListener, int numberRecordsPerLogs)
        {
            try
            {
                DataRecordsAndMax dataRecordsAndMax = eventViewverListener.GetRecords(numberRecordsPerLogs);
                // The result is keyed by log name. Each task handles a different log, so the keys
                // do not collide.
                answerDic.TryAdd(eventViewverListener.EventLog.Log, dataRecordsAndMax);
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetRecords");
            }
        }        

        private Dictionary<string, EventViewerListener> GetEventLogsCopy()
        {
            Dictionary<string, EventViewerListener> copy;
            // This is a shallow copy taken under the lock. The listeners themselves are shared, so
            // a read can proceed while the timer adds new entries to the real map.
            lock (_sync) { copy = new Dictionary<string, EventViewerListener>(_eventLogs); }
            return copy;
        }

        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                _timer.Stop();
                _timer.Dispose();
            }
        }
        
        /// <summary>
        /// Runs on a thread-pool thread. The rescan holds _sync, so batch snapshots never see the
        /// map mid-update. Errors are logged, and the next tick scans again.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_sync) { InitEventLogs(); }
            }
            catch (Exception ex)
            { log.Error(ex, "error in _timer_Elapsed"); }
        }        
    }
}
