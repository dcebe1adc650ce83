/*
 * Builds and caches one outbound HTTP resilience policy per host, matched case-insensitively. Each
 * policy is a retry policy wrapped around a circuit breaker, and both treat HttpRequestException
 * and 408, 500, 502, 503 and 504 responses as transient. Retries wait with decorrelated jitter
 * starting from InitialWait, log each failed attempt, and dispose the failed response. The breaker
 * opens per host on a high failure ratio and logs when it opens and resets. Because the cache
 * keeps each breaker's state, failures from all callers to one host count together.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using Polly;
using Polly.CircuitBreaker;
using Polly.Contrib.WaitAndRetry;

namespace Common.Outbound
{
    internal sealed class PolicyProvider : IPolicyProvider
    {
        private readonly WaitAndRetryConfiguration _retryConfiguration;
        private readonly CircuitBreakerConfiguration _circuitBreakerConfiguration;
        private readonly ConcurrentDictionary<string, IAsyncPolicy<HttpResponseMessage>> _policies;
        private readonly ILogger? _logger;
        /// <summary>
        /// Other statuses, such as 404 or 429, are returned as ordinary results and neither retried
        /// nor counted by the breaker.
        /// </summary>
        private static PolicyBuilder<HttpResponseMessage> HandleTransientErrors() =>
            Policy.Handle<HttpRequestException>().OrResult<HttpResponseMessage>(
                response => response?.StatusCode == HttpStatusCode.InternalServerError ||
                            response?.StatusCode == HttpStatusCode.ServiceUnavailable ||
                            response?.StatusCode == HttpStatusCode.BadGateway ||
                            response?.StatusCode == HttpStatusCode.GatewayTimeout ||
                            response?.StatusCode == HttpStatusCode.RequestTimeout);
        
        public PolicyProvider(WaitAndRetryConfiguration retryConfiguration, CircuitBreakerConfiguration circuitBreakerConfiguration, ILogger? logger)
        {
            _retryConfiguration = Throws.IfNull(retryConfiguration, nameof(retryConfiguration));
            _circuitBreakerConfiguration = Throws.IfNull(circuitBreakerConfiguration, nameof(circuitBreakerConfiguration));
            _logger = logger;
            // Hosts that differ only in letter case share one policy and one breaker state.
            _policies = new ConcurrentDictionary<string, IAsyncPolicy<HttpResponseMessage>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <inheritdoc/>
        public IAsyncPolicy<HttpResponseMessage> GetPolicyForHost(string host)
        {
            _ = Throws.IfNull(host, nameof(host));

            // Under concurrent first calls the factory can run more than once for a host, but only
            // one policy is stored and returned to every caller.
            return _policies.GetOrAdd(
                host,
                h => Policy.WrapAsync(CreateRetryPolicy(h), CreateCircuitBreaker(h)));
        }

        private IAsyncPolicy<HttpResponseMessage> CreateRetryPolicy(string host)
        {
            // The number of delays produced sets how many retries follow the first attempt.
            var delay = Backoff.DecorrelatedJitterBackoffV2(_retryConfiguration.InitialWait, retryCount: (int) _retryConfiguration.MaxRetries);

            return HandleTransientErrors()
                .Or<BrokenCircuitException>()
                .WaitAndRetryAsync(delay, (result, wait, attempt, ctx) =>
                {
                    // The error field is the status code name for a failed response, or the
                    // exception type name when the request threw.
                    _logger?.LogInformation("Request attempt #{Attempt} (CV: {CV}) to {Host} failed with transient error {Error}, will retry after {Wait}",
                        attempt, result?.Result?.RequestMessage?.GetCorrelationVector(), host, result?.Result?.StatusCode.ToInvariantString() ?? result?.Exception?.GetType().Name, wait);                    
                    // The failed response is disposed because it is discarded once another attempt
                    // follows.
                    result?.Result?.Dispose();
                });
        }

        private IAsyncPolicy<HttpResponseMessage> CreateCircuitBreaker(string host)
        {
            // The breaker opens when the failure ratio within SamplingDuration reaches
            // FailureThreshold, provided at least MinimumThroughput calls occurred, and it stays
            // open for DurationOfBreak. For example, with threshold 0.5 and minimum throughput 10,
            // 5 failures in 10 calls open it, while 5 in 9 calls do not.
            return HandleTransientErrors()
                .AdvancedCircuitBreakerAsync(_circuitBreakerConfiguration.FailureThreshold, _circuitBreakerConfiguration.SamplingDuration,
                _circuitBreakerConfiguration.MinimumThroughput, _circuitBreakerConfiguration.DurationOfBreak,
                onBreak: (result, duration) =>
                {
                    _logger?.LogWarning("A fault condition detected for {Host}. The circuit breaker will remain open for {Duration}",
                host, duration);
                }, onReset: () =>
                {
                    _logger?.LogInformation("Circuit breaker reset for {Host}", host);
                });
        }
        
    }
}
