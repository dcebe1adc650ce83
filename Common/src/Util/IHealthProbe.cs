/*
 * Reports the health state and two readiness checks: one for new connections and one for SLB
 * probes.
 */
namespace Common.Util
{
    public interface IHealthProbe
    {
        HealthState GetHealthState();
        bool IsReadyForNewConnection();
        bool IsReadyForSlbProbe();
    }
}
