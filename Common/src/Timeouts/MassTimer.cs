namespace Common.Timeouts
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    /// <summary>
    /// Runs one callback for many timed items on a single timer: each scheduled item is handed to the
    /// callback once its time has come, unless it was cancelled first. Items fire in time order, at
    /// most one resolution late; ids start at 1, so -1 can stand for "no timer".
    /// </summary>
    /// <typeparam name="T">The type of the timed object</typeparam>
    public class MassTimer<T> : IDisposable
    {
        private static readonly TimeSpan DefaultResolution = TimeSpan.FromMilliseconds(50);

        private readonly Action<T> _callback;
        private readonly TimeSpan _resolution;
        private readonly SortedSet<(long When, long Id)> _heap = new SortedSet<(long When, long Id)>();
        private readonly Dictionary<long, TimerSlot<T>> _slots = new Dictionary<long, TimerSlot<T>>();
        private readonly object _lock = new object();
        private readonly Timer _timer;
        private long _lastId;
        private bool _running;
        private bool _disposed;

        public MassTimer(Action<T> callback)
            : this(callback, DefaultResolution)
        {
        }

        /// <param name="callback">Called with each item whose time has come.</param>
        /// <param name="resolution">How often due items are looked for while any is scheduled.</param>
        public MassTimer(Action<T> callback, TimeSpan resolution)
        {
            _callback = callback;
            _resolution = resolution;
            _timer = new Timer(_ => Tick());
        }

        public long Schedule(T item, int milliseconds)
        {
            return Schedule(item, TimeSpan.FromMilliseconds(milliseconds));
        }

        /// <summary>Schedules item to be handed to the callback after delay; returns the id that cancels it.</summary>
        public long Schedule(T item, TimeSpan delay)
        {
            long id = Interlocked.Increment(ref _lastId);
            var slot = new TimerSlot<T> { Item = item, When = Stopwatch.GetTimestamp() + (long)(delay.TotalSeconds * Stopwatch.Frequency) };
            lock (_lock)
            {
                if (_disposed)
                {
                    return id;
                }

                _slots[id] = slot;
                _heap.Add((slot.When, id));
                if (!_running)
                {
                    _running = true;
                    _timer.Change(_resolution, _resolution);
                }
            }

            return id;
        }

        /// <summary>Cancels a scheduled item; false when it already fired, was cancelled, or never existed.</summary>
        public bool Cancel(long id)
        {
            lock (_lock)
            {
                if (!_slots.Remove(id, out TimerSlot<T> slot))
                {
                    return false;
                }

                _heap.Remove((slot.When, id));
                return true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_lock)
            {
                _disposed = true;
                _heap.Clear();
                _slots.Clear();
                _timer.Dispose();
            }
        }

        private void Tick()
        {
            long now = Stopwatch.GetTimestamp();
            var due = new List<T>();
            lock (_lock)
            {
                while (_heap.Count > 0 && _heap.Min.When <= now)
                {
                    long id = _heap.Min.Id;
                    _heap.Remove(_heap.Min);
                    _slots.Remove(id, out TimerSlot<T> slot);
                    due.Add(slot.Item);
                }

                if (_heap.Count == 0 && _running && !_disposed)
                {
                    _running = false;
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            foreach (T item in due)
            {
                try
                {
                    _callback(item);
                }
                catch (Exception)
                {
                    // A failing callback must not keep the other items from firing.
                }
            }
        }
    }
}
