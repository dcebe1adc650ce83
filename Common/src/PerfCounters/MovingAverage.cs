/*
 * Keeps a fixed-size ring of the latest measurements and averages the whole ring on request. Add
 * advances a shared cursor with Interlocked operations so that concurrent adders get distinct
 * slots, while Average simply sums the array. A window of one keeps only the last value.
 */
namespace Common.PerfCounters
{
    using System.Threading;
    using Common.DataStructures;
    using Microsoft.R9.Extensions.Diagnostics;

    /// <summary>
    /// Implements an easy to use time window average without locks or threads.
    /// NOT thread safe on the Average method or between Add and Average operations.
    /// </summary>
    public class MovingAverage
    {
        private readonly double[] _measurements;
        private int _cursor;

        /// <summary>
        /// Constructs a new instance of the moving average class
        /// </summary>
        /// <param name="numMeasurements">Size of the window. A size of 1 keeps only the last value. If 0 or negative, will throw an exception</param>
        public MovingAverage(int numMeasurements)
        {
            if (numMeasurements <= 0)
            {
                Throws.ArgumentOutOfRangeException(nameof(numMeasurements), "must be 1 or greater");
            }
            _measurements = new double[numMeasurements];
            _cursor = 0;
        }

        /// <summary>
        /// Adds a measurement and rolls the window over if necessary
        /// </summary>
        /// <param name="measurement">measurement to add</param>
        public void Add(double measurement)
        {
            if (_measurements.Length > 1)
            {
                // The cursor is incremented before the write. With a window of 3, the first three
                // adds go to slots 1, 2 and then 0, because the third add gets 3, which is folded
                // back to 0, and the stored cursor is reset from 3 to 0.
                int cursor = Interlocked.Increment(ref _cursor);
                while (cursor >= _measurements.Length)
                {
                    // The shared cursor is reset only if no other adder moved it in the meantime.
                    // The local value is reduced either way, so this call still gets an in-range
                    // slot.
                    Interlocked.CompareExchange(ref _cursor, cursor - _measurements.Length, cursor);
                    cursor -= _measurements.Length;
                }
                _measurements[cursor] = measurement;
            }
            else
            {
                _measurements[0] = measurement;
            }
        }

        /// <summary>
        /// Return the current moving average over the measured window
        /// </summary>
        /// <returns>Returns the average over the window (0 if nothing measured)</returns>
        public double Average()
        {
            if (_measurements.Length > 1)
            {
                double value = 0;
                foreach (double measurement in _measurements)
                {
                    value += measurement;
                }
                // Divides by the full window length, so slots never written count as 0. For
                // example, a window of 4 after adds of 8 and 4 averages 3.
                return value / _measurements.Length;
            }

            return _measurements[0];
        }
    }
}
