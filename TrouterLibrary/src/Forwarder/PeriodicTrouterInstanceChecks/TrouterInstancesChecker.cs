/*
 * Tracks the health of each discovered instance by counting consecutive failed GET /status probes.
 * RunStatusChecks takes a snapshot of the discovered URI set and probes every URI concurrently; a
 * success resets that URI's count to zero and any failure adds one. GetInstanceStatus turns the
 * count into a status: Unhealthy at or above the threshold, Healthy below it, and Unknown when no
 * probe for that URI has finished yet.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Telemetry;

namespace TrouterLibrary.Forwarder.PeriodicTrouterInstanceChecks
{
    public sealed class TrouterInstancesChecker : ITrouterInstancesChecker
    {
        /// <summary>
        /// The client is requested from the factory under this name, so any client configuration
        /// must be registered under the same name.
        /// </summary>
        public const string HttpClientName = "TrouterInstancesCheckerHttpClient";

        /// <summary>
        /// Example: two failed probes leave the count at 2 (Healthy), a third makes it 3
        /// (Unhealthy), and a single success then resets it to 0 (Healthy).
        /// </summary>
        private const int DefaultFailureThreshold = 3;
        private const int InitialCapacity = 401;

        private readonly IDiscoveredTrouterSet<InstanceUri> _trouterUris;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Per-URI count of consecutive failed probes; an entry appears with the first probe result
        /// and is updated atomically through AddOrUpdate.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<InstanceUri, int> _uriToFailureCountMap = new(Environment.ProcessorCount, InitialCapacity);

        public TrouterInstancesChecker(
            IDiscoveredTrouterSet<InstanceUri> trouterUris,
            IHttpClientFactory httpClientFactory)
        {
            _trouterUris = trouterUris;
            _httpClient = Throws.IfNull(httpClientFactory, nameof(httpClientFactory)).CreateClient(HttpClientName);
        }

        /// <inheritdoc />
        public InstanceStatus GetInstanceStatus(InstanceUri uri)
        {
            // A default uri is reported as Unknown without a lookup, as is any URI that has not
            // been probed yet.
            if (uri != default && _uriToFailureCountMap.TryGetValue(uri, out var failureCount))
            {
                return failureCount >= DefaultFailureThreshold ? InstanceStatus.Unhealthy : InstanceStatus.Healthy;
            }

            return InstanceStatus.Unknown;
        }

        /// <inheritdoc />
        public async Task RunStatusChecks(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Each probe catches its own request errors, so one unreachable instance raises only
            // its own count and does not fault the combined task.
            await Task.WhenAll(_trouterUris.KeySet().Select(baseUri => RunStatusCheck(baseUri, cancellationToken))).ConfigureAwait(false);
        }

        private async Task RunStatusCheck(InstanceUri baseUri, CancellationToken cancellationToken)
        {
            if (await SendStatusRequest(baseUri, cancellationToken).ConfigureAwait(false))
            {
                ResetFailureCount(baseUri);
            }
            else
            {
                IncrementFailureCount(baseUri);
            }
        }

        private void ResetFailureCount(InstanceUri uri)
        {
            _ = _uriToFailureCountMap.AddOrUpdate(uri, 0, (_, _) => 0);
        }

        private void IncrementFailureCount(InstanceUri uri)
        {
            _ = _uriToFailureCountMap.AddOrUpdate(uri, 1, (_, count) => count + 1);
        }

        private async Task<bool> SendStatusRequest(InstanceUri baseUri, CancellationToken cancellationToken)
        {
            // The probe always uses plain HTTP to the instance's host and port, with a fixed
            // /status path.
            using var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri($"http://{baseUri.Host}:{baseUri.Port}/status")
            };

            // Telemetry metadata labels the outgoing call as the Status request of the Trouter
            // dependency.
            request.SetRequestMetadata(new()
            {
                DependencyName = "Trouter",
                RequestName = "Status",
                RequestRoute = "/status"
            });

            try
            {
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Only a 2xx status counts as a healthy probe.
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Any exception, including timeouts and cancellation, is treated as a failed probe
                // and so increments the failure count.
                return false;
            }
        }
    }
}
