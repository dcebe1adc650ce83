/*
 * Samples one Windows performance counter and turns each sample into an alarm severity, with
 * debounce and hysteresis. The constructor opens the counter from its config.
 * RunPerformaceCounterSample takes two readings a configured delay apart and passes the second to
 * UpdateSeverityIfNeeded. While the current severity is OK, CheckRegularThreshold needs
 * numOfSamples consecutive non-OK samples before raising. Once raised,
 * CheckFivePercentExtraThreshold applies a move to a higher severity value at once, but a move to
 * a lower one only after the sample has moved far enough from the current threshold. Each state
 * change goes into a dictionary shared by all handlers of one sampling round, keyed by config id.
 */
using AlarmsAgent.Common.Config;
using RestModel.Model;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;

namespace AlarmsAgent.Core.Alarms.PerformanceCounters
{
    public class PerformanceCounterHandler : IDisposable
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private PerformanceCounter _performanceCounter;
        /// <summary>
        /// Changed in place on every state change and read by the manager when reporting. It starts
        /// as OK with threshold 0.
        /// </summary>
        private ThresholdAndSeverity _currentThresholdAndSeverity;
        private alarmsPerformanceCountersPerformanceCounter _performanceCounterConfig;
        /// <summary>
        /// Compared as a fraction in CalcPercentageDiff: 0.05 demands a 5% distance from the
        /// current threshold before severity is lowered.
        /// </summary>
        private double _turnOffAlarmOffsetPercent;
        /// <summary>
        /// Counts consecutive non-OK samples while the state is OK. It is reset to 0 by an OK
        /// sample or when an alarm is raised.
        /// </summary>
        private int _currentNumOfSamples;
        /// <summary>
        /// Shared by all instances and incremented through Interlocked once per constructed
        /// handler.
        /// </summary>
        static long instanceCount = 0;

        public PerformanceCounter PerformanceCounter
        {
            get { return _performanceCounter; }
        }

        public ThresholdAndSeverity CurrentThresholdAndSeverity
        {
            get { return _currentThresholdAndSeverity; }
        }

        public alarmsPerformanceCountersPerformanceCounter PerformanceCounterConfig
        {
            get { return _performanceCounterConfig; }
        }


        public PerformanceCounterHandler(alarmsPerformanceCountersPerformanceCounter performanceCounterConfig, double turnOffAlarmOffsetPercent)
        {
            _performanceCounterConfig = performanceCounterConfig;
            this._turnOffAlarmOffsetPercent = turnOffAlarmOffsetPercent;
            _currentThresholdAndSeverity = new ThresholdAndSeverity() { severity = ESeverityType.OK, threshold = 0 };
            InitPreformanceCounterInstance(performanceCounterConfig.categoryName, performanceCounterConfig.counterName, performanceCounterConfig.instanceName);
            this._currentNumOfSamples = 0;
            Interlocked.Increment(ref instanceCount);
        }

        public static long GetActiveInstances()
        {
            return instanceCount;
        }

        /// <summary>
        /// Called once per round by the manager. The shared dictionary gets an entry from this
        /// handler only if its state changed.
        /// </summary>
        public async Task RunPerformaceCounterSample(ConcurrentDictionary<int, SeverityThresholdExt> countersStateChange)
        {
            try
            {
                // Rate-based counters need two readings to compute a value. The first NextValue
                // primes the counter, and the delayed second reading is the sample that is used.
                _performanceCounter.NextValue();
                await Task.Delay(this._performanceCounterConfig.waitInternalSampleMiliseconds);
                float sampleValue = this._performanceCounter.NextValue();

                if (_performanceCounter.CounterName.Equals("Available Mbytes"))
                {
                    // Available memory is turned into a percentage of total physical memory: 4096
                    // MB free of 16384 MB total gives 25.
                    float totalMemoryInMB = (float)GetTotalMemoryInBytes() / 1024 / 1024;
                    sampleValue = (sampleValue / totalMemoryInMB) * 100;
                }

                log.Debug("PerformanceCounterHandler: CategoryName={0} CounterName={1} InstanceName={2} sample={3}", _performanceCounter.CategoryName, _performanceCounter.CounterName, _performanceCounter.InstanceName, sampleValue);
                UpdateSeverityIfNeeded(sampleValue, countersStateChange);
            }
            catch (Exception ex)
            {
                // Any failure, including a counter read error, is logged and the sample is
                // dropped, so this round records no state change.
                log.Error(ex, "error in RunPerformaceCounterSample: CategoryName={0} CounterName={1} InstanceName={2}", _performanceCounter.CategoryName, _performanceCounter.CounterName, _performanceCounter.InstanceName);
            }
        }

        public void Dispose()
        {
            try
            {
                this._performanceCounter.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in Dispose");
            }
        }

        private void InitPreformanceCounterInstance(string categoryName, string counterName, string instanceName)
        {
            if (!string.IsNullOrEmpty(instanceName))//specific instance
            {
                this._performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName);
            }
            else
            {
                // Used when the instance name is null or empty.
                this._performanceCounter = new PerformanceCounter(categoryName, counterName);
            }
        }

        private void UpdateSeverityIfNeeded(float sampleValue, ConcurrentDictionary<int, SeverityThresholdExt> countersStateChange)
        {
            // The current severity picks the rule: debounced raising from OK, and hysteresis
            // otherwise.
            if (this._currentThresholdAndSeverity.severity == ESeverityType.OK)
            {
                CheckRegularThreshold(sampleValue, countersStateChange);
            }
            else
            {
                CheckFivePercentExtraThreshold(sampleValue, countersStateChange);
            }
        }

        private void CheckFivePercentExtraThreshold(float sampleValue, ConcurrentDictionary<int, SeverityThresholdExt> countersStateChange)
        {
            SeverityThresholdExt tmpSeverityThresholdExt;
            ThresholdAndSeverity tmpSeverityAndThreshold;
            bool isOn;
            // isOn is false when no configured threshold matched, and the sample is then treated
            // as OK with threshold 0. tmpSeverityThresholdExt holds the same ThresholdAndSeverity
            // object, so the reported entry shows this too.
            GetSampleSeverity(sampleValue, out tmpSeverityThresholdExt, out tmpSeverityAndThreshold, out isOn);
            if (!isOn)
            {
                tmpSeverityAndThreshold.severity = ESeverityType.OK;
                tmpSeverityAndThreshold.threshold = 0;
            }
            if (tmpSeverityAndThreshold.severity != this._currentThresholdAndSeverity.severity)
            {
                bool shouldUpdateSeverity = true;
                // Only a move to a lower severity value is held back, and only when the current
                // threshold is non-zero, which also keeps CalcPercentageDiff from dividing by
                // zero. Example with current threshold 80 and offset 0.05: a sample of 78 differs
                // by 2.5% and keeps the state, while 75 differs by 6.25% and lowers it.
                if (this._currentThresholdAndSeverity.threshold != 0 && this._currentThresholdAndSeverity.severity > tmpSeverityAndThreshold.severity)
                {
                    shouldUpdateSeverity = CheckIfShouldUpdateSeverity(sampleValue, this._currentThresholdAndSeverity.threshold);
                }
                // With NoMatter the distance check is bypassed and every change is applied.
                if (shouldUpdateSeverity || this._performanceCounterConfig.alertWhen == EAlertWhen.NoMatter)
                {
                    log.Info("Performance counter: '{0}' '{1}' '{2}' state changed {3}:{4} ===> {5}:{6}. sample value '{7}'. alertWhen '{8}'",
                        this._performanceCounter.CategoryName, this._performanceCounter.CounterName, this._performanceCounter.InstanceName, this._currentThresholdAndSeverity.severity, this._currentThresholdAndSeverity.threshold, tmpSeverityAndThreshold.severity, tmpSeverityAndThreshold.threshold, sampleValue, this._performanceCounterConfig.alertWhen);
                    tmpSeverityThresholdExt.SampleValue = sampleValue;
                    // TryAdd keeps the first entry for an id. The manager creates a new dictionary
                    // per round, so each handler adds at most one entry.
                    countersStateChange.TryAdd(this._performanceCounterConfig.id, tmpSeverityThresholdExt);
                    this._currentThresholdAndSeverity.severity = tmpSeverityAndThreshold.severity;
                    this._currentThresholdAndSeverity.threshold = tmpSeverityAndThreshold.threshold;
                }
            }
        }

        private void GetSampleSeverity(float sampleValue, out SeverityThresholdExt severityThresholdExt, out ThresholdAndSeverity thresholdAndSeverity, out bool isOn)
        {
            severityThresholdExt = new SeverityThresholdExt();
            thresholdAndSeverity = new ThresholdAndSeverity();
            severityThresholdExt.SeverityThreshold = thresholdAndSeverity;
            isOn = false;
            float heighestTreshold;
            // The starting bound lies beyond any realistic threshold, so the first matching item
            // always passes the comparison.
            if (this._performanceCounterConfig.alertWhen == EAlertWhen.BiggerThanThreshold)
            {
                heighestTreshold = Int32.MinValue;
            }
            else
            {
                heighestTreshold = Int32.MaxValue;
            }
            foreach (ThresholdAndSeverity item in this._performanceCounterConfig.thresholdAndSeverityList)
            {
                // BiggerThanThreshold keeps the largest threshold the sample exceeds, and
                // SmallerThanThreshold the smallest one it falls below, whatever the list order.
                // For example, thresholds 70 and 90 give 90 for a sample of 95, 70 for 80, and no
                // match for 60. With NoMatter, every item whose threshold differs from the sample
                // matches, and the last such item in the list wins.
                if ((((this._performanceCounterConfig.alertWhen == EAlertWhen.BiggerThanThreshold && sampleValue > item.threshold) || //sample > threshold 
                        (this._performanceCounterConfig.alertWhen == EAlertWhen.SmallerThanThreshold && sampleValue < item.threshold))
                        && ((this._performanceCounterConfig.alertWhen == EAlertWhen.BiggerThanThreshold && item.threshold > heighestTreshold) ||
                        (this._performanceCounterConfig.alertWhen == EAlertWhen.SmallerThanThreshold && item.threshold < heighestTreshold)))
                        || (this._performanceCounterConfig.alertWhen == EAlertWhen.NoMatter && sampleValue != item.threshold))
                {
                    thresholdAndSeverity.severity = item.severity;
                    thresholdAndSeverity.threshold = item.threshold;
                    heighestTreshold = item.threshold;
                    isOn = true;
                }
            }
        }

        void CheckRegularThreshold(float sampleValue, ConcurrentDictionary<int, SeverityThresholdExt> countersStateChange)
        {
            SeverityThresholdExt tmpSeverityThresholdExt;
            ThresholdAndSeverity tmpSeverityAndThreshold;
            bool isOn;
            GetSampleSeverity(sampleValue, out tmpSeverityThresholdExt, out tmpSeverityAndThreshold, out isOn);

            // Any non-OK result counts toward numOfSamples. With numOfSamples 3, three samples
            // above the threshold raise the alarm on the third. Above, OK, above starts the count
            // over at the OK sample.
            if (tmpSeverityAndThreshold.severity != ESeverityType.OK)
            {
                this._currentNumOfSamples++;
                if (this._currentNumOfSamples >= this._performanceCounterConfig.numOfSamples)
                {
                    log.Info("Performance counter: Counter: '{0}' state changed {1}:{2} ===> {3}:{4}. sample value '{5}'. alertWhen '{6}'", 
                        this._performanceCounterConfig.id, 
                        this._currentThresholdAndSeverity.severity, this._currentThresholdAndSeverity.threshold,
                        tmpSeverityAndThreshold.severity, tmpSeverityAndThreshold.threshold, sampleValue, this._performanceCounterConfig.alertWhen);
                    // The count starts over, so a new excursion after the state returns to OK
                    // needs the full count again.
                    this._currentNumOfSamples = 0;
                    tmpSeverityThresholdExt.SampleValue = sampleValue;
                    countersStateChange.TryAdd(this._performanceCounterConfig.id, tmpSeverityThresholdExt);

                    this._currentThresholdAndSeverity.severity = tmpSeverityAndThreshold.severity;
                    this._currentThresholdAndSeverity.threshold = tmpSeverityAndThreshold.threshold;
                }
                else
                {
                    log.Info("Performance counter: Counter: '{0}' not enough samples {1} of {2} reached {3}:{4}, sample value '{5}', alertWhen '{6}'",
                        this._performanceCounterConfig.id, this._currentNumOfSamples, this._performanceCounterConfig.numOfSamples, 
                        tmpSeverityAndThreshold.severity, tmpSeverityAndThreshold.threshold, sampleValue, this._performanceCounterConfig.alertWhen);
                    // Nothing is reported until the count is reached, and the current state stays
                    // OK.
                    return;
                }
            }
            else
            {
                this._currentNumOfSamples = 0;
            }
        }

        private bool CheckIfShouldUpdateSeverity(float sampleValue, float tresholdOfCurrentSeverity)
        {
            return CalcPercentageDiff(sampleValue, tresholdOfCurrentSeverity);
        }

        private bool CalcPercentageDiff(double sampleValue, double tresholdOfCurrentSeverity)
        {
            bool isDiffBiggerThenAllowed = false;
            double diff = 0;
            // The ratio of sample to threshold. With threshold 80, a sample of 75 gives 0.9375 and
            // diff 0.0625, and a sample of 88 gives 1.1 and diff 0.1. Equal values leave diff at
            // 0, which does not exceed an offset of zero or more.
            double devide = sampleValue / tresholdOfCurrentSeverity;
            log.Debug("devide={0}={1}/{2}", devide, sampleValue, tresholdOfCurrentSeverity);
            if (sampleValue > tresholdOfCurrentSeverity)
            {
                diff = devide - 1;
                log.Debug("diff={0}={1}-1", diff, devide);
            }
            else if (sampleValue < tresholdOfCurrentSeverity)
            {
                diff = 1 - devide;
                log.Debug("diff={0}=1-{1}", diff, devide);
            }
            log.Debug("diff > this._turnOffAlarmOffsetPercent={0} ?", this._turnOffAlarmOffsetPercent);
            if (diff > this._turnOffAlarmOffsetPercent)
            {
                isDiffBiggerThenAllowed = true;
            }
            return isDiffBiggerThenAllowed;
        }

        /// <summary>
        /// Returns the threshold of the first config item with the given severity, or 0 with an
        /// error log when no item has it.
        /// </summary>
        private float FindTreshold(ESeverityType severity)
        {
            float returnVal = 0;
            var found = this._performanceCounterConfig.thresholdAndSeverityList.FirstOrDefault(q => q.severity == severity);
            if (found != null)
            {
                returnVal = found.threshold;
            }
            else
            {
                log.Error("didn't find severity '{0}' for performance counter Id '{1}'", severity, this._performanceCounterConfig.id);
            }
            return returnVal;
        }

        private static ulong GetTotalMemoryInBytes()
        {
            // TotalPhysicalMemory is in bytes, hence the two divisions by 1024 in the caller.
            ComputerInfo myComputer = new ComputerInfo();

            return myComputer.TotalPhysicalMemory;
        }
    }
}
