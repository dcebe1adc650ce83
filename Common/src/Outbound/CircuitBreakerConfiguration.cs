using System;

namespace Common.Outbound
{
    /// <summary>
    /// Circuit breaker policy configuration.
    /// </summary>
    public class CircuitBreakerConfiguration
    {
        /// <summary>
        /// Percentage of failures needed within the <see cref="SamplingDuration"/> to trip the breaker.
        /// The constraint is: 0 &lt; <see cref="FailureThreshold"/> &lt;= 1
        /// Example: A value of 0.5 means break after more than 50% of requests fail.
        /// </summary>
        public double FailureThreshold { get; set; }

        /// <summary>
        /// Duration over which failure rate is assessed.
        /// </summary>
        public TimeSpan SamplingDuration { get; set; }

        /// <summary>
        /// Minimum number of actions to be handled within <see cref="SamplingDuration"/> before the circuit breaker can be tripped.
        /// When there are less executions than the <see cref="MinimumThroughput"/> in a <see cref="SamplingDuration"/>, the circuit doesn't count it towards the aggregations.
        /// This is to avoid breaking the circuin during a revying startup.
        /// </summary>
        public int MinimumThroughput { get; set; }

        /// <summary>
        /// Duration the circuit will stay open before resetting.
        /// </summary>
        public TimeSpan DurationOfBreak { get; set; }
    }
}
