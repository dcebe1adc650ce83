namespace Common.Util
{
    using System;

    /// <summary>
    /// General logging sampling support.
    /// </summary>
    public static class Sampling
    {
        /// <summary>
        /// The arbitrary prime number to add to the running counter.
        /// We don't care if this number is really random or prime, we simply want
        /// something random enough and totally independent from the percentage.
        /// Not critical from a security perspective per se, but potentially useful
        /// to force DDOS clients to attack all Trouter hosts (i.e. no easy partial DDOSing).
        /// </summary>
        private const int ArbitraryPrimeNumber = 7013;

        /// <summary>
        /// Gets a value indicating if an operation is allowed.
        /// </summary>
        /// <param name="percentage">The allowed percent of operations.</param>
        /// <returns>True if allowed, false otherwise.</returns>
        public static bool IsAllowed(int percentage)
        {
            // Not thread-safe: concurrent callers may read the same counter value or lose an
            // addition. This only makes the sample less even.
            var sample = _rndCounter % 100;
            // uint arithmetic wraps silently on overflow. Because 7013 is not a multiple of 2 or
            // 5, successive samples step through all 100 residues.
            _rndCounter += ArbitraryPrimeNumber;
            // A percentage of 0 or less never allows an operation, and 100 or more always does.
            return sample < percentage;
        }

        /// <summary>
        /// The ticks of this DateTime instance should be random enough.
        /// </summary>
        private static uint _rndCounter = (uint)DateTime.UtcNow.Ticks;
    }
}
