using Microsoft.R9.Extensions.Metering;

namespace Common.Outbound
{
    /// <summary>
    /// Creates the outbound HTTP metrics; each one is a histogram whose dimensions are the request
    /// method, host and port (and the status, where there is one).
    /// </summary>
    internal static class Metric
    {
        public static OutboundHttpRequestPolicedMetric CreateOutboundHttpRequestPolicedMetric(IMeter meter)
            => new OutboundHttpRequestPolicedMetric(meter.CreateHistogram4D("outbound_http_request_policed", "method", "host", "port", "status"));

        public static OutboundHttpRequestRawMetric CreateOutboundHttpRequestRawMetric(IMeter meter)
            => new OutboundHttpRequestRawMetric(meter.CreateHistogram4D("outbound_http_request_raw", "method", "host", "port", "status"));

        public static OutboundHttpActiveConnectionsMetric CreateOutboundHttpActiveConnectionsMetric(IMeter meter)
            => new OutboundHttpActiveConnectionsMetric(meter.CreateHistogram3D("outbound_http_active_connections", "method", "host", "port"));
    }

    /// <summary>
    /// One value per call through PolicedHttpClient, all retries included.
    /// </summary>
    internal sealed class OutboundHttpRequestPolicedMetric
    {
        private readonly IHistogram4D _histogram;

        public OutboundHttpRequestPolicedMetric(IHistogram4D histogram) => _histogram = histogram;

        public void Record(long value, string method, string host, string port, string status) => _histogram.Record(value, method, host, port, status);
    }

    /// <summary>
    /// One value per attempt on the wire.
    /// </summary>
    internal sealed class OutboundHttpRequestRawMetric
    {
        private readonly IHistogram4D _histogram;

        public OutboundHttpRequestRawMetric(IHistogram4D histogram) => _histogram = histogram;

        public void Record(long value, string method, string host, string port, string status) => _histogram.Record(value, method, host, port, status);
    }

    /// <summary>
    /// The number of requests in flight, recorded as each attempt starts.
    /// </summary>
    internal sealed class OutboundHttpActiveConnectionsMetric
    {
        private readonly IHistogram3D _histogram;

        public OutboundHttpActiveConnectionsMetric(IHistogram3D histogram) => _histogram = histogram;

        public void Record(long value, string method, string host, string port) => _histogram.Record(value, method, host, port);
    }
}
