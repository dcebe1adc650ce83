/*
 * A health probe stub that always reports healthy and ready, for new connections and SLB probes
 * alike.
 */
using Common.Util;

namespace TrouterLibrary
{
    internal sealed class NullHealthProbe : IHealthProbe
    {
        public HealthState GetHealthState() => HealthState.CreateHealthyState();
        public bool IsReadyForNewConnection() => true;
        public bool IsReadyForSlbProbe() => true;
    }
}
