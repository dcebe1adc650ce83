/*
 * Owns all performance counter handlers and drives periodic sampling and alarm reporting. Init
 * expands the configured counters into handlers with sequential ids and starts a repeating timer.
 * On each tick, Start samples all handlers concurrently and collects the state changes they report
 * into a fresh dictionary. If any occurred, it posts them as one alarm to the manager REST
 * service. An Interlocked flag keeps ticks from overlapping. GetPerformanceCountersOnAlarms
 * returns the current non-OK counters on demand, and Dispose stops the timer and disposes the
 * handlers.
 */
using AlarmsAgent.Core.RestClient;
using AlarmsAgent.Common.Config;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace AlarmsAgent.Core.Alarms.PerformanceCounters
{
    public class PerformanceCountersMgr : IDisposable, IAlarm
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by the sequence id assigned in InitPerformanceCounters. Handlers use the same id
        /// as key in the state change dictionary, which is how the request builder finds each
        /// handler again.
        /// </summary>
        private ConcurrentDictionary<int, PerformanceCounterHandler> _performanceCounters;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Holds 1 while a sampling round runs and 0 otherwise. It changes only through
        /// CompareExchange and the finally block in Start.
        /// </summary>
        int _alreadyRunning = 0;
        /// <summary>
        /// Never reset, so ids keep increasing across Init calls.
        /// </summary>
        int _pcSequenceID = 0;

        public PerformanceCountersMgr()
        {
            this._performanceCounters = new ConcurrentDictionary<int, PerformanceCounterHandler>();
        }

        public void SetOnOff(bool isOn)
        {
            // Only writes the flag in the shared config; the timer and the handlers are left as
            // they are.
            Controller.AlarmsConfig.performanceCounters.isOn = isOn;
        }

        public bool IsOn()
        {
            return Controller.AlarmsConfig.performanceCounters.isOn;
        }

        public void Init()
        {
            // Counters are created before the timer starts, since each tick samples whatever is in
            // the dictionary.
            InitPerformanceCounters();
            InitTimer();
            log.Info("Alarm '{0}' initiated successfully", EAlarams.PerformanceCounters);
            log.Debug("The number of monitored Performance Counters is: {0}", PerformanceCounterHandler.GetActiveInstances());
        }

        public async Task Start()
        {
            // Claims the flag atomically. While an earlier round is still waiting on samples or on
            // the REST call, this tick is skipped and logged instead of running in parallel.
            if (Interlocked.CompareExchange(ref _alreadyRunning, 1, 0) == 0)
            {
                try
                {
                    // A new dictionary per round, so each handler's TryAdd can succeed once and
                    // changes from earlier rounds are not sent again.
                    ConcurrentDictionary<int, SeverityThresholdExt> countersStateChange = new ConcurrentDictionary<int, SeverityThresholdExt>();
                    List<Task> tasks = new List<Task>();
                    foreach (var item in this._performanceCounters)
                    {
                        Task task = item.Value.RunPerformaceCounterSample(countersStateChange);
                        tasks.Add(task);
                    }
                    // All handlers wait out their sample delays concurrently, so a round lasts
                    // about as long as the slowest handler rather than the sum of all.
                    await Task.WhenAll(tasks);
                    if (countersStateChange.Count > 0)
                    {
                        var req = CreatePerformanceCounterAlarmReq(countersStateChange);
                        // A client is built for each post, using the base URL and timeout from the
                        // current system config.
                        ManagerRestClient client = new ManagerRestClient(new RestConfig {
                            BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl,
                            RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
                        });
                        await client.PostPerformanceCounterAlarm(req);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "error in Start");
                }
                finally
                {
                    // Reset in finally, so a failed round does not block later ticks.
                    _alreadyRunning = 0;
                }
            }
            else
            {
                log.Debug("performance counters check is already running...");
            }
        }

        public PerformanceCounterAlarm GetPerformanceCountersOnAlarms()
        {
            PerformanceCounterAlarm retVal = new PerformanceCounterAlarm();

            try
            {
                // Reads each handler's current state, so the result reflects the last completed
                // samples. SampleValue stays 0 because no sample entry is passed.
                var counters = this._performanceCounters.Values.Where(q => q.CurrentThresholdAndSeverity.severity != ESeverityType.OK);
                foreach (var item in counters)
                {
                    PerformanceCounterModel perfCounterModel = new PerformanceCounterModel();
                    FillPerformanceCounterUnit(perfCounterModel, item);
                    retVal.PerformanceCounters.Add(perfCounterModel);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetPerformanceCountersOnAlarms");
            }

            return retVal;
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, 
        /// or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Dispose of unmanaged resources.
                Dispose(true);
                // Suppress finalization.
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in Dispose");
            }
        }

        #endregion

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Only the disposing path releases anything; with disposing false nothing is done.
                if (disposing)
                {
                    StopTimer();
                    CleanCounters();
                    log.Info("Alarm '{0}' stopped successfully", EAlarams.PerformanceCounters);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in Dispose");
            }
        }

        private void InitTimer()
        {
            // sampleIntervalSeconds is converted to milliseconds, so 30 gives 30000. The timer
            // repeats at that interval and raises Elapsed on a thread pool thread.
            this._timer = new System.Timers.Timer(Controller.AlarmsConfig.performanceCounters.sampleIntervalSeconds * 1000);
            this._timer.Elapsed += _timer_Elapsed;
            this._timer.Start();
        }

        private void InitPerformanceCounters()
        {
            if (Controller.AlarmsConfig.performanceCounters != null && Controller.AlarmsConfig.performanceCounters.performanceCountersList != null)
            {
                foreach (var item in Controller.AlarmsConfig.performanceCounters.performanceCountersList)
                {
                    try
                    {
                        PerformanceCounterHandler pch;
                        // "*" expands to one handler for each instance present in the category
                        // when Init runs. Instances created later are not monitored until Init
                        // runs again.
                        if ("*".Equals(item.instanceName))
                        {
                            PerformanceCounterCategory counterCategory = new PerformanceCounterCategory(item.categoryName);
                            string[] instancesNames = counterCategory.GetInstanceNames();
                            foreach (var instanceName in instancesNames)
                            {
                                ThresholdAndSeverity[] thresholdAndSeverities = new ThresholdAndSeverity[item.thresholdAndSeverityList.Length];
                                // Each expanded config gets its own array, though its
                                // ThresholdAndSeverity elements are the same objects as in the
                                // source item.
                                Array.Copy(item.thresholdAndSeverityList, thresholdAndSeverities, thresholdAndSeverities.Length);
                                // Pre-increment makes ids start at 1. A "*" item with three
                                // instances followed by one fixed item gives ids 1 to 4.
                                alarmsPerformanceCountersPerformanceCounter pc = new alarmsPerformanceCountersPerformanceCounter
                                {
                                    id = ++this._pcSequenceID,
                                    categoryName = item.categoryName,
                                    counterName = item.counterName,
                                    instanceName = instanceName,
                                    thresholdAndSeverityList = thresholdAndSeverities,
                                    alertWhen = item.alertWhen,
                                    waitInternalSampleMiliseconds = item.waitInternalSampleMiliseconds,
                                    type = item.type,
                                    numOfSamples = item.numOfSamples,
                                    useCounterDesc = item.useCounterDesc,
                                };

                                pch = new PerformanceCounterHandler(pc, Controller.AlarmsConfig.performanceCounters.turnOffAlarmOffsetPercent);
                                if (!this._performanceCounters.TryAdd(pc.id, pch))
                                {
                                    log.Error(
                                        "PerformanceCountersMgr: Failed to add performance counter handler for: category={0} name={1} instance={2}",
                                        pc.categoryName, pc.counterName, pc.instanceName);
                                }
                            }
                        }
                        else
                        {
                            // The id is written into the shared config item itself, replacing any
                            // value it had.
                            item.id = ++this._pcSequenceID;
                            pch = new PerformanceCounterHandler(item, Controller.AlarmsConfig.performanceCounters.turnOffAlarmOffsetPercent);
                            if (!this._performanceCounters.TryAdd(item.id, pch))
                            {
                                log.Error(
                                    "PerformanceCountersMgr: Failed to add performance counter handler for: category={0} name={1} instance={2}",
                                    item.categoryName, item.counterName, item.instanceName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one item, such as a missing category or counter, is logged
                        // and the remaining items are still processed. For "*", handlers already
                        // added for earlier instances stay.
                        log.Error("PerformanceCountersMgr: Failed to create performance counter: {0}\\{1}. Reason: {2}", item.categoryName, item.counterName, ex.Message);
                    }
                }
            }



        }

        private void StopTimer()
        {
            if (this._timer != null)
            {
                // Unsubscribing first stops later ticks from calling Start. A round already
                // running still continues to its end.
                this._timer.Elapsed -= _timer_Elapsed;
                this._timer.Stop();
                this._timer.Dispose();
            }
        }

        private PerformanceCounterAlarm CreatePerformanceCounterAlarmReq(ConcurrentDictionary<int, SeverityThresholdExt> countersStateChange)
        {
            PerformanceCounterAlarm performanceCounterAlarm = new PerformanceCounterAlarm();
            foreach (var item in countersStateChange)
            {
                PerformanceCounterModel performanceCounterModel = new PerformanceCounterModel();
                PerformanceCounterHandler performanceCounterHandler;
                // Ids whose handler is no longer in the dictionary, for example after
                // CleanCounters, are skipped.
                this._performanceCounters.TryGetValue(item.Key, out performanceCounterHandler);
                if (performanceCounterHandler != null)
                {
                    FillPerformanceCounterUnit(performanceCounterModel, performanceCounterHandler, item.Value);
                    performanceCounterAlarm.PerformanceCounters.Add(performanceCounterModel);
                }
            }

            return performanceCounterAlarm;
        }

        private void FillPerformanceCounterUnit(PerformanceCounterModel performanceCounterModel, PerformanceCounterHandler performanceCounterHandler, SeverityThresholdExt severityThresholdExt)
        {
            performanceCounterModel.CategoryName = performanceCounterHandler.PerformanceCounter.CategoryName;
            // The instance is appended as "/name" only when present: counter "% Processor Time"
            // with instance "_Total" becomes "% Processor Time/_Total".
            var instanceStr = performanceCounterHandler.PerformanceCounter.InstanceName == "" ? "" : "/" + performanceCounterHandler.PerformanceCounter.InstanceName;
            if (performanceCounterHandler.PerformanceCounter.CounterName.Equals("Available Mbytes"))
            {
                // Renamed because the handler reports this counter as a percentage of total memory
                // rather than in megabytes.
                performanceCounterModel.CounterName = "% Available Mbytes" + instanceStr;
            }
            else
            {
                performanceCounterModel.CounterName = performanceCounterHandler.PerformanceCounter.CounterName + instanceStr;
            }
            performanceCounterModel.Id = performanceCounterHandler.PerformanceCounterConfig.id;
            // Threshold and severity come from the handler's current state, which the handler
            // updated when it recorded the change. Only the sample value comes from the entry.
            performanceCounterModel.Threshold = performanceCounterHandler.CurrentThresholdAndSeverity.threshold;
            performanceCounterModel.AlertWhen = performanceCounterHandler.PerformanceCounterConfig.alertWhen.ToString();
            performanceCounterModel.Severity = performanceCounterHandler.CurrentThresholdAndSeverity.severity;
            performanceCounterModel.Type = performanceCounterHandler.PerformanceCounterConfig.type;
            performanceCounterModel.SampleValue = severityThresholdExt.SampleValue;
            if(performanceCounterHandler.PerformanceCounterConfig.useCounterDesc)
            {
                // CounterHelp is the counter's description text from the system, included only
                // when the config asks for it.
                performanceCounterModel.Desc = performanceCounterHandler.PerformanceCounter.CounterHelp;
            }
        }

        private void FillPerformanceCounterUnit(PerformanceCounterModel performanceCounterModel, PerformanceCounterHandler performanceCounterHandler)
        {
            FillPerformanceCounterUnit(performanceCounterModel, performanceCounterHandler, new SeverityThresholdExt());
        }

        private void CleanCounters()
        {
            foreach (var item in this._performanceCounters)
            {
                if (item.Value != null)
                {
                    item.Value.Dispose();
                }
            }
            // Cleared after disposal so that later lookups do not find disposed handlers.
            this._performanceCounters.Clear();
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Start is not awaited here; a faulted task is logged by the continuation. The try
                // block covers only exceptions thrown before Start returns its task.
                Start().ContinueWith(t =>
                {
                    log.Error(t.Exception, "performance counters start finished with errors");
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in _timer_Elapsed");
            }
        }
    }

    /// <summary>
    /// Pairs the severity and threshold chosen for a sample with the sample value. Handlers put it
    /// into the state change dictionary, and the manager reads it when building the request.
    /// </summary>
    public class SeverityThresholdExt
    {
        public ThresholdAndSeverity SeverityThreshold { get; set; }
        public float SampleValue { get; set; }
    }
}
