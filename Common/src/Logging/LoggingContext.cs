using System.Collections.Generic;

namespace Common.Logging
{
    /// <summary>
    /// General purpose logging context to hold values that are to be enriched (added to each log event).
    /// </summary>
    /// <remarks>Instance is not thread safe, however is single threaded by design.</remarks>
    public sealed class LoggingContext
    {
        /// <summary>
        /// Capacity 4 matches the four keys that LoggingContextExtensions sets.
        /// </summary>
        private readonly Dictionary<string, string> _data = new(4);

        internal LoggingContext Add(string key, string value)
        {
            // Dictionary.Add throws if the key is already there, so each key can be set only once
            // per context.
            _data.Add(key, value);
            return this;
        }

        /// <summary>
        /// Gets all the key/value pairs in this context.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values => _data;
    }
}
