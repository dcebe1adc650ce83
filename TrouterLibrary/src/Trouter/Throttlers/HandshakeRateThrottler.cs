/*
 * Caps handshakes per wall-clock second with RateThrottler's counter, reading
 * MaxHandshakesPerSecond from the configuration on every check; a value of 0 disables the cap.
 */
using System.Runtime.CompilerServices;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class HandshakeRateThrottler : RateThrottler
    {
        private readonly ITrouterConfiguration _config;

        public HandshakeRateThrottler(ITrouterConfiguration config)
        {
            _config = config;
        }

        protected override int MaxThroughput
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _config.MaxHandshakesPerSecond;
        }
    }
}
