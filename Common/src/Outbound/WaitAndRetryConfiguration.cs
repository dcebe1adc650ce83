using System;

namespace Common.Outbound
{
    /// <summary>
    /// Wait and Retry policy configuration.
    /// </summary>
    public class WaitAndRetryConfiguration
    {
        /// <summary>
        /// Maximum number of retries.
        /// </summary>
        public byte MaxRetries { get; set; }

        /// <summary>
        /// The initial time to wait between retries.
        /// </summary>
        public TimeSpan InitialWait { get; set; }
    }
}
