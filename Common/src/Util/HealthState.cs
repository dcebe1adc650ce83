/*
 * Holds a mutable health status with a free-text reason, offers a factory for the Online state
 * whose reason is HEALTHY_REASON, and prints both in parentheses from ToString.
 */
namespace Common.Util
{
    public class HealthState
    {
        public const string HEALTHY_REASON = "Healthy";


        public static HealthState CreateHealthyState() => new HealthState(HealthStatus.Online, HEALTHY_REASON);

        public HealthState(HealthStatus status, string reason)
        {
            Status = status;
            Reason = reason;
        }

        public HealthStatus Status { get; set; }
        public string Reason { get; set; }

        public override string ToString() => $"(Status: {Status}, Reason: {Reason})";
    }
}
