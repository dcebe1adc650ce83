/*
 * Caps allocations per second with RateThrottler's counter. The limit is read from the options
 * monitor's current value on every check, so configuration changes apply at once, and 0 means no
 * limit.
 */
using System.Runtime.CompilerServices;
using TrouterLibrary.Interfaces;
using Microsoft.Extensions.Options;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class AllocationRateThrottler : RateThrottler
    {
        private readonly IOptionsMonitor<ITrouterConfiguration> _config;

        public AllocationRateThrottler(IOptionsMonitor<ITrouterConfiguration> config)
        {
            _config = config;
        }

        protected override int MaxThroughput
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _config.CurrentValue.MaxAllocationsPerSecond;
        }
    }
}
