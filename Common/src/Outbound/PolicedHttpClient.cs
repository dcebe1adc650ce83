using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.CircuitBreaker;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Text;
using TrouterLibrary.Interfaces;

namespace Common.Outbound
{
    /// <summary>
    /// PolicedHttpClient.
    /// </summary>
    public sealed class PolicedHttpClient : IHttpClient
    {
        internal const string UndeliverablePhrase = "Undeliverable";
        internal const string BrokenCircuitPhrase = "Broken Circuit";

        private readonly HttpClient _client;
        private readonly OutboundHttpRequestPolicedMetric _outboundHttpRequestPolicedMetric;
        private readonly ILogger _logger;

        /// <summary>
        /// Wraps the inner handler in Handler, so each send goes through the host policy and raw
        /// metrics, and the outer call is timed again as the policed metric.
        /// </summary>
        internal PolicedHttpClient(HttpMessageHandler innerHandler, IPolicyProvider policyProvider, MtlsClientConfiguration configuration, ILogger logger, IMeter meter)
        {
            _client = new HttpClient(new Handler(innerHandler, policyProvider, meter))
            {
                Timeout = configuration.Timeout
            };

            _outboundHttpRequestPolicedMetric = Metric.CreateOutboundHttpRequestPolicedMetric(meter);

            _logger = logger;
        }

        /// <summary>
        /// Generates a configured HttpClient to communicate over mTLS.
        /// </summary>
        /// <param name="configuration">Configuration to use for creating the HttpClient.</param>
        /// <param name="loggerFactory">ILogger factory to inject to the HttpClient.</param>
        /// <param name="meter">Meter this client will use to emit telemetry.</param>
        /// <returns>Configured HttpClient that will be only able to communicate via mtLS since MtlsCertificate is a mandatory field in configuration.</returns>
        public static PolicedHttpClient CreateMtlsClient(MtlsClientConfiguration configuration, ILoggerFactory loggerFactory, IMeter meter)
        {
            // meter is not checked; it is handed straight to the metric factories.
            Throws.IfNull(configuration, nameof(configuration));
            Throws.IfNull(loggerFactory, nameof(loggerFactory));

            IPolicyProvider policyProvider = new PolicyProvider(configuration.WaitAndRetryConfiguration, configuration.CircuitBreakerConfiguration, loggerFactory.CreateLogger("PolicyProvider"));

            return new PolicedHttpClient(CreateMtlsClientHandler(configuration.MtlsCertificate, configuration.AllowAutoRedirect), policyProvider, configuration, loggerFactory.CreateLogger("PolicedHttpClient"), meter);
        }

        /// <summary>
        /// Generates a configured HttpClient to communicate over mTLS.
        /// </summary>
        /// <param name="configuration">Configuration to use for creating the HttpClient.</param>
        /// <param name="loggerFactory">ILogger factory to inject to the HttpClient.</param>
        /// <param name="meter">Meter this client will use to emit telemetry.</param>
        /// <param name="allowAutoRedirect">If true, the client will automatically follow 30X status codes (up to 50 redirects)</param>
        /// <returns>Configured HttpClient that will be only able to communicate via mtLS since MtlsCertificate is a mandatory field in configuration.</returns>
        public static PolicedHttpClient CreateMtlsClient(ICommonConfiguration configuration, ILoggerFactory loggerFactory, IMeter meter, bool allowAutoRedirect = true)
        {
            MtlsClientConfiguration mtlsClientConfiguration = new MtlsClientConfiguration()
            {
                MtlsCertificate = configuration.ClientMtlsCertificate,
                Timeout = configuration.OutboundRequestTimeout,
                WaitAndRetryConfiguration = new WaitAndRetryConfiguration()
                {
                    MaxRetries = (byte)configuration.OutboundMaxRetries,
                    InitialWait = configuration.OutboundRetryInitialWait,
                },
                CircuitBreakerConfiguration = new CircuitBreakerConfiguration()
                {
                    DurationOfBreak = configuration.OutboundCircuitBreakerBreakDuration,
                    SamplingDuration = configuration.OutboundCircuitBreakerSamplingDuration,
                    FailureThreshold = configuration.OutboundCircuitBreakerFailureThreshold,
                    MinimumThroughput = configuration.OutboundCircuitBreakerMinimumThroughput,
                },
                AllowAutoRedirect = allowAutoRedirect,
            };

            return CreateMtlsClient(mtlsClientConfiguration, loggerFactory, meter);
        }

        private static HttpMessageHandler CreateMtlsClientHandler(X509Certificate2 mtlsCertificate, bool allowAutoRedirect)
        {
            return new HttpClientHandler
            {
                ClientCertificates = { mtlsCertificate },
                AllowAutoRedirect = allowAutoRedirect
            };
        }

        /// <inheritdoc/>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                // The outer measurement covers all retries and reports the final status, while
                // Handler records every single attempt.
                return await MeasureRequest(request, SendPolicedTelemetry, () =>
                {
                    return _client.SendAsync(request, cancellationToken);
                }).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Only the scheme, host and port are logged so that path and query stay out of the
                // logs.
                _logger?.LogWarning("Could not {Method} {Uri} (CV: {CV}) due to {Ex}", request.Method, request.RequestUri.GetLeftPart(UriPartial.Authority), request.GetCorrelationVector(), ex);
                // A failed request turns into a 502 Undeliverable response in place of an
                // exception.
                return new HttpResponseMessage(HttpStatusCode.BadGateway)
                {
                    RequestMessage = request,
                    ReasonPhrase = UndeliverablePhrase,
                };
            }
            catch (BrokenCircuitException)
            {
                _logger?.LogWarning("Requests to {Host} are suppressed temporarily.", request.RequestUri.Host);
                // When the circuit for the host is open, callers get a 503 Broken Circuit
                // response.
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                {
                    RequestMessage = request,
                    ReasonPhrase = BrokenCircuitPhrase,
                };
            }
        }

        /// <summary>
        /// Runs each attempt through the policy for the target host and counts in-flight requests
        /// for the active-connection metric.
        /// </summary>
        private sealed class Handler : DelegatingHandler
        {
            private volatile int _activeConnections;

            private readonly IPolicyProvider _policyProvider;
            private readonly OutboundHttpRequestRawMetric _outboundHttpRequestRawMetric;
            private readonly OutboundHttpActiveConnectionsMetric _outboundHttpActiveConnectionsMetric;

            public Handler(HttpMessageHandler innerHandler, IPolicyProvider policyProvider, IMeter meter)
                : base(innerHandler)
            {
                _policyProvider = policyProvider;
                _outboundHttpRequestRawMetric = Metric.CreateOutboundHttpRequestRawMetric(meter);
                _outboundHttpActiveConnectionsMetric = Metric.CreateOutboundHttpActiveConnectionsMetric(meter);
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                string host = request.RequestUri.Host;
                var policy = _policyProvider.GetPolicyForHost(host);

                // Get the response from polly and dotnet. Since we want to measure each retry individually, we need to do this from the policy callback, which has a different signature from base.SendAsync
                return policy.ExecuteAsync(async ct =>
                {
                    return await MeasureRequest(request, SendRawTelemetry, async () =>
                    {
                        try
                        {
                            // The count is raised before the metric is recorded, so the value
                            // recorded includes this request; finally lowers it even when the send
                            // fails.
                            Interlocked.Increment(ref _activeConnections);
                            _outboundHttpActiveConnectionsMetric.Record(_activeConnections, request.Method.Method, request.RequestUri.Host, request.RequestUri.Port.ToString("D", CultureInfo.InvariantCulture));
                            return await base.SendAsync(request, ct).ConfigureAwait(false);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _activeConnections);
                        }
                    }).ConfigureAwait(false);
                }, cancellationToken, false);
            }

            private void SendRawTelemetry(long durationInMs, string method, string host, int port, string status)
            {
                _outboundHttpRequestRawMetric.Record(durationInMs, method, host, port.ToString("D", CultureInfo.InvariantCulture), status);
            }
        }

        private void SendPolicedTelemetry(long durationInMs, string method, string host, int port, string status)
        {
            _outboundHttpRequestPolicedMetric.Record(durationInMs, method, host, port.ToString("D", CultureInfo.InvariantCulture), status);
        }

        /// <summary>
        /// Status is the numeric HTTP code, or the exception type name when no response came back;
        /// telemetry is sent in every case.
        /// </summary>
        private static async Task<HttpResponseMessage> MeasureRequest(HttpRequestMessage request, SendOutboundHttpTelemetry sendTelemetry, Func<Task<HttpResponseMessage>> measuredAction)
        {
            string status = null;

            // measure how long it takes to execute the request and record it through telemetry sender.
            var sw = Stopwatch.StartNew();
            try
            {
                var response = await measuredAction().ConfigureAwait(false);
                status = ((int)response.StatusCode).ToInvariantString();
                return response;
            }
            catch (Exception ex)
            {
                // if no response is received, we have the type of the exception as status, for example TaskCanceledException or SocketException.
                status = ex.GetType().Name;
                throw;
            }
            finally
            {
                sw.Stop();
                sendTelemetry?.Invoke(sw.ElapsedMilliseconds, request.Method.Method, request.RequestUri.Host, request.RequestUri.Port, status);
            }
        }

        internal delegate IAsyncPolicy<HttpResponseMessage> CreatePolicy();
    }
}
