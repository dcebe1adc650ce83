/*
 * Holds a list of PerformanceCounterModel entries that the constructor creates empty, so it is not
 * null after construction.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class PerformanceCounterAlarm
    {
        public List<PerformanceCounterModel> PerformanceCounters { get; set; }

        public PerformanceCounterAlarm()
        {
            PerformanceCounters = new List<PerformanceCounterModel>();
        }
    }
}
