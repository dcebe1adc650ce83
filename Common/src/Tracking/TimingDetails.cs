namespace Common.Tracking
{
    using Common.Pooling;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Track timings within a particular request.
    /// </summary>
    public class TimingDetails
    {
        /// <summary>
        /// Cached <see cref="StringBuilder"/>.
        /// </summary>
        private static readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(initialCapacity: 512, maxRetainedCapacity: 8 * 1024);

        /// <summary>
        /// Owin Key to use in context environment to store this TimingDetails instance
        /// </summary>
        internal const string OWIN_ENVIRONMENT_KEY = "skype.timing";

        /// <summary>
        /// Contains the event timings recorded so far.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<string, TimeSpan>> _timings = new ConcurrentQueue<KeyValuePair<string, TimeSpan>>();
        
        /// <summary>
        /// When, in ticks, the last event switch happened.
        /// </summary>
        private long _lastEventTicks;

        /// <summary>
        /// When the timings started.
        /// </summary>
        private readonly Stopwatch _watch;

        /// <summary>
        /// Gets a value indicating if any event is present.
        /// </summary>
        public bool EventsPresent { get; private set; }
        
        /// <summary>
        /// Gets the elapsed time since the stopwatch was created.
        /// </summary>
        public TimeSpan Elapsed => _watch.Elapsed;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimingDetails"/> class.
        /// </summary>
        /// <param name="watch">The stopwatch.</param>
        public TimingDetails(Stopwatch? watch = null)
        {
            // this object must initialize quickly, since it's accessed on the hot callstack
            this._watch = watch ?? Stopwatch.StartNew();
        }

        /// <summary>
        /// Records the current event time to the current event timing.
        /// </summary>
        /// <param name="label">The label.</param>
        public void Record(string label)
        {
            // Exchange makes concurrent recorders each take a distinct previous mark, so intervals
            // neither overlap nor leave gaps; the first record measures from the stopwatch start.
            long newEventTicks = this._watch.Elapsed.Ticks;
            long oldEventTicks = Interlocked.Exchange(ref this._lastEventTicks, newEventTicks);
            this._timings.Enqueue(new KeyValuePair<string, TimeSpan>(label, TimeSpan.FromTicks(newEventTicks - oldEventTicks)));
            // Not synchronized with the enqueue; readers might briefly see the flag before the
            // entry is added.
            this.EventsPresent = true;
        }

        /// <summary>
        /// Records the events and timings from given timing to current instance and records 
        /// the current event duration to the provided label.
        /// </summary>
        public void Record(string label, TimingDetails timing)
        {
            if (timing != null)
            {
                // Copies only the other instance's intervals; its _lastEventTicks is not merged,
                // so "total" reflects this instance's own clock.
                foreach (var item in timing._timings)
                {
                    this._timings.Enqueue(item);
                }
            }

            this.Record(label);
        }

        public override string ToString() // JSON out
        {
            // The builder is thread-local and reused, so the string must be produced before this
            // thread builds another one.
            var sb = _tlsb.Get(capacity: 0);
            bool isFirst = true;
            sb.Append('{');
            foreach (var kv in this._timings)
            {
                if (!isFirst)
                {
                    sb.Append(',');
                }
                isFirst = false;
                sb.Append('"').Append(kv.Key).Append("\": "); // keys should never contain anything that requires escaping, keep it simple
                // Uses invariant-culture formatting, so the decimal separator is always a period.
                sb.Append(kv.Value.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            }

            if (!isFirst)
            {
                // "total" is the elapsed time at the last Record, not at the time of the call.
                // With no events it prints "{}".
                sb.Append(",\"total\": ").Append(TimeSpan.FromTicks(this._lastEventTicks).TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            }
            sb.Append('}');

            return sb.ToString();
        }
    }
}
