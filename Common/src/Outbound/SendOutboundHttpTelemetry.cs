/*
 * Callback reporting one outbound HTTP call: its duration in milliseconds, method, host, port and
 * status text.
 */
namespace Common.Outbound
{
    public delegate void SendOutboundHttpTelemetry(long durationInMs, string method, string host, int port, string status);
}
