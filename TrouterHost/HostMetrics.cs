using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Reflection;

namespace TrouterHost
{
    /// <summary>
    /// Implements a metrics or perf counter interface of the library by counting through
    /// System.Diagnostics.Metrics: each call adds one to the counter named after the method (e.g.
    /// "trouter.perf.PingRequest"), tagged with its text, flag and enum arguments; each duration
    /// (TimeSpan, in milliseconds) or long/double argument is recorded in the histogram named after
    /// the method and the parameter.
    /// </summary>
    public class HostMetrics : DispatchProxy
    {
        private readonly ConcurrentDictionary<string, Counter<long>> _counters = new ConcurrentDictionary<string, Counter<long>>();
        private readonly ConcurrentDictionary<string, Histogram<double>> _histograms = new ConcurrentDictionary<string, Histogram<double>>();
        private Meter _meter;
        private string _prefix;

        /// <summary>An implementation of <typeparamref name="T"/> whose instruments are named "{prefix}.{method}".</summary>
        public static T Create<T>(Meter meter, string prefix)
            where T : class
        {
            T metrics = Create<T, HostMetrics>();
            var proxy = (HostMetrics)(object)metrics;
            proxy._meter = meter;
            proxy._prefix = prefix;
            return metrics;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            string name = _prefix + "." + targetMethod.Name;
            ParameterInfo[] parameters = targetMethod.GetParameters();
            var tags = new TagList();
            for (int i = 0; i < parameters.Length; i++)
            {
                double? value = args[i] switch
                {
                    TimeSpan duration => duration.TotalMilliseconds,
                    long number => number,
                    double number => number,
                    _ => null,
                };
                if (value.HasValue)
                {
                    string histogram = name + "." + parameters[i].Name;
                    _histograms.GetOrAdd(histogram, n => _meter.CreateHistogram<double>(n)).Record(value.Value);
                }
                else
                {
                    tags.Add(parameters[i].Name, args[i]?.ToString());
                }
            }
            _counters.GetOrAdd(name, n => _meter.CreateCounter<long>(n)).Add(1, tags);
            return null;
        }
    }
}
