/*
 * Reports a circuit breaker event by breaker name, event type and result.
 */
namespace Common.RoutingTable
{
    public delegate void SendCircuitBreakerTelemetry(string name, string eventType, string result);
}
