/*
 * Records user activity updates and disconnection hints in a store, then forwards them to the
 * Registrar ActivityService over HTTP when the store's result calls for it. ProcessUserActivity
 * upserts the update and, for certain result flags, starts a background forward; a successful
 * forward writes the last sending time back to the store. ProcessDisconnectionHint marks the
 * endpoint disconnected and forwards only when the store says to announce it. Forwards are not
 * awaited, so callers finish before the HTTP call does. Send builds the JSON request, records a
 * latency metric, and turns every failure into false instead of throwing.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CommonSchema.Services.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Common.Outbound;
using Common.Tasks;
using Microsoft.R9.Extensions.Diagnostics;
using Newtonsoft.Json;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Forwarder.UserActivity
{
    public class UserActivityProcessor : IUserActivityProcessor
    {
        private readonly IUserActivityStore _store;
        private readonly IHttpClient _httpClient;
        private readonly IOptionsMonitor<IForwarderConfiguration> _configuration;
        private readonly IForwarderMetrics _metrics;
        private readonly ILogger _logger;

        public UserActivityProcessor(
            IUserActivityStore store,
            IHttpClient httpClient,
            IOptionsMonitor<IForwarderConfiguration> configuration,
            IForwarderMetrics metrics,
            ILoggerFactory loggerFactory)
        {
            _store = Throws.IfNull(store, nameof(store));
            _httpClient = Throws.IfNull(httpClient, nameof(httpClient));
            _configuration = Throws.IfNull(configuration, nameof(configuration));
            _metrics = Throws.IfNull(metrics, nameof(metrics));
            _logger = loggerFactory.CreateLogger("UserActivityProcessor");
        }

        public async Task ProcessUserActivity(UserActivityUpdate update, string productContext,
            CorrelationVector cv)
        {
            // The metric is tagged with the state and with the result flags formatted by "F",
            // which gives comma-separated flag names such as "StateChange, SendingDue".
            var upsertResult = await _store.UpsertUserActivity(update).ConfigureAwait(false);
            _metrics.SendUserActivityEvent(update.ActivityState, upsertResult.Results.ToString("F"));
            _logger?.LogInformation($"{nameof(ProcessUserActivity)} " +
                                    $"Requested {update.ActivityState} (TS={update.StateTimestamp}) " +
                                    $"from {update.Tcid} at {update.Timestamp} -> ({upsertResult.Results:F}) " +
                                    $"{upsertResult.State} (TS={upsertResult.StateTimestamp})" +
                                    $" (EPID={update.Endpoint}, CID={update.ConnectionId}, CV={cv})");

            // VersionOutOfSync wins over every other flag: even with StateChange also set, nothing
            // is forwarded.
            if (upsertResult.Results.IsSet(UserActivityUpsertResults.VersionOutOfSync))
            {
                return;
            }

            // Any one of these three flags is enough to trigger a forward.
            if (upsertResult.Results.IsSet(UserActivityUpsertResults.SendingDue) ||
                upsertResult.Results.IsSet(UserActivityUpsertResults.StateChange) ||
                upsertResult.Results.IsSet(UserActivityUpsertResults.ConnectionReestablished))
            {
#pragma warning disable CS4014
                ForwardUserActivity(update, upsertResult, productContext, cv)
                    .ContinueAsynchronously(_logger, nameof(ProcessUserActivity));
#pragma warning restore CS4014
            }
        }

        private async Task ForwardUserActivity(UserActivityUpdate update, UserActivityUpsertResponse response,
            string productContext, CorrelationVector cv)
        {
            // The incremented child vector goes both into the MS-CV header and into the log
            // context of this send.
            string childCv = cv.Increment();
            // The timestamp is taken before the send starts, so the stored last sending time marks
            // when the forward began, not when it finished.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var content = new
            {
                url = update.AllocationUrl,
                timestamp = update.Timestamp,
                state = response.State,
                stateTimestamp = response.StateTimestamp,
                stateTtl = response.StateTimestamp
            };

            // The store is updated only when Send returns true. A disabled service, an error
            // status or an exception leaves the last sending time unchanged.
            if (await Send(HttpMethod.Put,
                    $"/v4/users/{update.UserName}/endpoints/{update.Endpoint}/activity",
                    productContext,
                    childCv,
                    $"EPID={update.Endpoint}, CID={update.ConnectionId}, CV={childCv}, ProductContext={productContext}, TenantId={update.TenantId}",
                    content,
                    update.TenantId)
                .ConfigureAwait(false))
            {
                await _store.SetLastSendingTime(update, timestamp).ConfigureAwait(false);
            }
        }

        public async Task ProcessDisconnectionHint(UserActivityDisconnection disconnection, string productContext,
            CorrelationVector cv)
        {
            // The store decides whether this disconnection is announced. The metric tag is the
            // boolean's text, "True" or "False".
            bool announce = await _store.TrySetDisconnected(disconnection).ConfigureAwait(false);
            _metrics.SendUserDisconnectionEvent(announce.ToString());
            _logger?.LogInformation($"{nameof(ProcessDisconnectionHint)} from {disconnection.Tcid} at " +
                                    $"{disconnection.Timestamp} (activity TS={disconnection.StateTimestamp}), " +
                                    $"announce={announce} " +
                                    $"(EPID={disconnection.Endpoint}, CID={disconnection.ConnectionId}, CV={cv})");

            if (announce)
            {
#pragma warning disable CS4014
                // Runs in the background like the activity forward. The hint is sent only when the
                // store allowed an announcement.
                ForwardDisconnectHint(disconnection, productContext, cv)
                    .ContinueAsynchronously(_logger, nameof(ProcessDisconnectionHint));
#pragma warning restore CS4014
            }
        }

        private async Task ForwardDisconnectHint(UserActivityDisconnection disconnection, string productContext,
            CorrelationVector cv)
        {
            string childCv = cv.Increment();
            var content = new
            {
                url = disconnection.AllocationUrl,
                timestamp = disconnection.Timestamp,
                lastSeen = disconnection.LastSeenAt,
                stateTimestamp = disconnection.StateTimestamp,
                stateTtl = disconnection.StateTimestamp
            };

            // The result is ignored: unlike activity updates, nothing is written back to the store
            // after a disconnection hint.
            await Send(HttpMethod.Post,
                    $"/v4/users/{disconnection.UserName}/endpoints/{disconnection.Endpoint}/disconnectionHint",
                    productContext,
                    childCv,
                    $"EPID={disconnection.Endpoint}, CID={disconnection.ConnectionId}, CV={childCv}, ProductContext={productContext}, TenantId={disconnection.TenantId}",
                    content,
                    disconnection.TenantId)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// CallerMemberName makes flow the calling method's name, such as ForwardUserActivity or
        /// ForwardDisconnectHint. That name is used as the metric dimension and as the log prefix.
        /// </summary>
        private async Task<bool> Send(HttpMethod method, string uri, string productContext,
            string correlationVector, string logCtx, object content, string tenantId,
            [CallerMemberName] string flow = null)
        {
            // When the service is disabled, this returns false before any request is built, so
            // nothing is sent and no metric is recorded.
            if (!_configuration.CurrentValue.IsActivityServiceEnabled)
            {
                // Registrar ActivityStore not activated - everything is OK, but we didn't forward the message
                return false;
            }

            // The base URL and the path are joined by plain string concatenation, with no
            // separator handling.
            var uriObj = new Uri($"{_configuration.CurrentValue.ActivityServiceBaseUrl}{uri}");
            var stringContent = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            var requestMessage = new HttpRequestMessage(method, uriObj) { Content = stringContent };
            requestMessage.Headers.Add("MS-CV", correlationVector);
            requestMessage.Headers.Add("MS-IC3-Product", productContext);
            // The tenant header is added only for a non-empty tenant id; null and "" both omit it.
            if (!string.IsNullOrEmpty(tenantId))
            {
                requestMessage.Headers.Add("X-TenantId", tenantId);
            }

            var topWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (HttpResponseMessage response =
                    await _httpClient.SendAsync(requestMessage, CancellationToken.None).ConfigureAwait(false))
                {
                    topWatch.Stop();
                    // The metric records the elapsed time and the response reason phrase. On an
                    // exception, the exception's type name takes the place of the reason phrase.
                    _metrics.SendRegistrarActivityServiceMetric(topWatch.ElapsedMilliseconds, flow,
                        response.ReasonPhrase);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger?.LogInformation($"{flow} Registrar ActivityService successful {response.StatusCode:D}: {response.ReasonPhrase} ({logCtx})");
                        return true;
                    }
                    else
                    {
                        string errorBody = "<no details>";
                        if (response.Content != null)
                        {
                            errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Error bodies are cut to 100 characters for the log, so a
                            // 250-character body logs only its first 100.
                            if (errorBody.Length > 100)
                            {
                                errorBody = errorBody.Substring(0, 100);
                            }
                        }

                        _logger?.LogError($"{flow} Registrar ActivityService failed {response.StatusCode:D}: {response.ReasonPhrase} {errorBody} ({logCtx})");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions never escape Send: each one is timed, counted, logged, and turned
                // into a false result.
                topWatch.Stop();
                _metrics.SendRegistrarActivityServiceMetric(topWatch.ElapsedMilliseconds, flow,
                    ex.GetType().FullName);
                _logger?.LogError(ex, $"{flow} Sending to Registrar ActivityService failed ({logCtx})");
                return false;
            }
        }
    }
}
