// Stand-in for System.Diagnostics.PerformanceCounter and PerformanceCounterCategory (Windows performance
// counters): categories, counters, instances and current values live in <state>/perfcounters.json.

using System;
using System.Collections.Generic;
using System.Linq;
using WindowsHost;

namespace System.Diagnostics
{
    public class PerformanceCounter : IDisposable
    {
        public PerformanceCounter(string categoryName, string counterName)
            : this(categoryName, counterName, "")
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = instanceName ?? "";
            List<CounterRecord> counters = CounterRecord.OfCategory(categoryName)
                .Where(c => string.Equals(c.Counter, counterName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (counters.Count == 0)
            {
                throw new InvalidOperationException($"Counter '{counterName}' does not exist in the specified Category.");
            }
            bool singleInstance = counters.Any(c => string.IsNullOrEmpty(c.Instance));
            if (InstanceName.Length == 0 && !singleInstance)
            {
                throw new InvalidOperationException("Counter is not single instance, an instance name needs to be specified.");
            }
            if (InstanceName.Length > 0 && singleInstance)
            {
                throw new InvalidOperationException($"Counter is single instance, instance name '{InstanceName}' is not valid for this counter category.");
            }
            Find(counters);
        }

        public string CategoryName { get; }

        public string CounterName { get; }

        public string InstanceName { get; }

        public string CounterHelp
        {
            get { return Find(CounterRecord.ReadAll()).Help ?? ""; }
        }

        public float NextValue()
        {
            return Find(CounterRecord.ReadAll()).Value;
        }

        public void Dispose()
        {
        }

        private CounterRecord Find(List<CounterRecord> counters)
        {
            CounterRecord counter = counters.FirstOrDefault(c => string.Equals(c.Category, CategoryName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Counter, CounterName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Instance ?? "", InstanceName, StringComparison.OrdinalIgnoreCase));
            if (counter == null)
            {
                throw new InvalidOperationException($"Instance '{InstanceName}' does not exist in the specified Category.");
            }
            return counter;
        }
    }

    public class PerformanceCounterCategory
    {
        private readonly string _categoryName;

        public PerformanceCounterCategory(string categoryName)
        {
            _categoryName = categoryName;
        }

        public string[] GetInstanceNames()
        {
            return CounterRecord.OfCategory(_categoryName).Select(c => c.Instance).Where(i => !string.IsNullOrEmpty(i))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static bool Exists(string categoryName)
        {
            return CounterRecord.ReadAll().Any(c => string.Equals(c.Category, categoryName, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class CounterRecord
    {
        public string Category { get; set; }

        public string Counter { get; set; }

        public string Instance { get; set; }

        public float Value { get; set; }

        public string Help { get; set; }

        public static List<CounterRecord> ReadAll()
        {
            return HostState.ReadJson<List<CounterRecord>>(HostState.PathOf("perfcounters.json"));
        }

        public static List<CounterRecord> OfCategory(string categoryName)
        {
            List<CounterRecord> counters = ReadAll()
                .Where(c => string.Equals(c.Category, categoryName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (counters.Count == 0)
            {
                throw new InvalidOperationException("Category does not exist.");
            }
            return counters;
        }
    }
}
