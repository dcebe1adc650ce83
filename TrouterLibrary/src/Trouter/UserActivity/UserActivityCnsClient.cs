/*
 * Reports one endpoint's user activity to CNS by POSTing a JSON timeout to a per-user,
 * per-endpoint "active" URI. SendActivity passes each call through the client filter and, for
 * resends, through two mute windows. PostUpdateToCns then sends through
 * PostUpdateToCnsWithRedirectsHandling, records Retry-After on a 429, and picks the next target
 * URI from a location hint, a permanent redirect or the current URI. The target URI and both mute
 * timestamps are instance state carried between calls, and URIs pass through
 * GetSafeCnsUriForLogging before logging so the user MRI is not written out.
 */
namespace TrouterLibrary.Trouter.UserActivity
{
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using global::Common.Outbound;
    using global::Common.Pooling;
    using global::Common.Util;
    using TrouterLibrary.Interfaces;

    public class UserActivityCnsClient : IUserActivityClient
    {
        private const HttpStatusCode _permanentRedirectStatusCode = HttpStatusCode.PermanentRedirect;
        private const int _bufferSize = 16;
        /// <summary>
        /// Sent as the timeout when the user is not active, in place of the configured active
        /// timeout.
        /// </summary>
        private const int _inactivityTimeout = 0;

        private readonly IHttpClient _httpClient;
        private readonly ITrouterConfiguration _configuration;
        private readonly ITrouterMetrics _metrics;
        private readonly ILogger _logger;
        private readonly string _logCtx;
        private readonly string _userMri, _endpointId;
        private readonly IClientFilter.ClientInfo _clientInfo;
        private readonly IRecyclableMemoryStreamFactory _memoryStreamFactory;
        private readonly IClientFilter _clientFilter;
        private readonly string _cnsActivityUriPathForLogging;

        /// <summary>
        /// Starts at the configured base with the MRI path and is replaced after each post by a
        /// location hint or a permanent redirect target.
        /// </summary>
        private Uri _cnsActivityUri;
        /// <summary>
        /// Time of the last post attempt; it stays null until the first attempt.
        /// </summary>
        private DateTimeOffset? _cnsLastAttemptedOn;
        /// <summary>
        /// Set from Retry-After on a 429; only resends honour it.
        /// </summary>
        private DateTimeOffset? _cnsUpdatesMutedUntil;

        public UserActivityCnsClient(IHttpClient httpClient,
                                     ITrouterConfiguration configuration,
                                     ITrouterMetrics metrics,
                                     ILogger logger,
                                     string logCtx,
                                     string userMri,
                                     IClientFilter.ClientInfo clientInfo,
                                     IRecyclableMemoryStreamFactory memoryStreamFactory,
                                     IClientFilter clientFilter,
                                     string endpointId)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _metrics = metrics;
            _logger = logger;
            _logCtx = logCtx;
            _userMri = userMri;
            _clientInfo = clientInfo;
            _memoryStreamFactory = memoryStreamFactory;
            _clientFilter = clientFilter;
            _endpointId = endpointId;
            _cnsActivityUri = new UriBuilder(configuration.CnsBaseUri) { Path = "/users/" + _userMri + "/endpoints/" + endpointId + "/active" }.Uri;
            _cnsActivityUriPathForLogging = "/users/<hidden>/endpoints/" + endpointId + "/active"; // suppress MRI
        }

        /// <summary>
        /// Send activity to user-service (CNS respectively).
        /// </summary>
        /// <param name="activity">Activity level.</param>
        /// <param name="isResend">True if this is a resend request after a period of inactivity.</param>
        public async Task SendActivity(UserActivityEvent activity, bool isResend)
        {
            // Filtered clients are reported with a zero duration and the client info as the metric
            // result, and nothing is sent.
            if (!_clientFilter.IsAllowed(_clientInfo))
            {
                _metrics.SendUserActivityCnsMetric(0, $"Disabled {_clientInfo}");
                return;
            }
            // Resends carry only active users; a resend for an inactive user is dropped without a
            // metric.
            if (isResend && !activity.IsUserActive())
            {
                return;
            }
            // While _cnsLastAttemptedOn is null, the lifted subtraction gives null and the
            // comparison is false, so no mute applies; non-resend updates skip this check and the
            // next one entirely.
            if (isResend && (DateTimeOffset.UtcNow - _cnsLastAttemptedOn) < _configuration.PostingToCnsMutePeriod)
            {
                _metrics.SendUserActivityCnsMetric(0, "Muted");
                return;
            }
            if (isResend && DateTimeOffset.UtcNow < _cnsUpdatesMutedUntil)
            {
                _metrics.SendUserActivityCnsMetric(0, "Muted Too Many Requests");
                return;
            }

            // Stamped before the await, so the mute period counts from the start of this attempt.
            _cnsLastAttemptedOn = DateTimeOffset.UtcNow;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = await PostUpdateToCns(activity).ConfigureAwait(false);
            sw.Stop();
            // The metric result is the response reason phrase, or the exception type name when the
            // post threw.
            _metrics.SendUserActivityCnsMetric(sw.ElapsedMilliseconds, result);
        }

        public Task<bool> SendDisconnect(long lastSeenAt, UserActivityEvent lastUserActivityEvent)
        {
            // Never contacts CNS; false is the only outcome.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Clearing both timestamps lets the next resend pass both mute checks.
        /// </summary>
        internal void UnmuteForTesting()
        {
            _cnsLastAttemptedOn = default;
            _cnsUpdatesMutedUntil = default;
        }

        private async Task<string> PostUpdateToCns(UserActivityEvent activity)
        {
            // Each post uses the next increment of the activity's correlation vector, which is
            // sent as MS-CV and written to the log lines.
            var cv = activity.CorrelationVector.Increment();
            var cnsTimeout = activity.IsUserActive() ? _configuration.CnsActiveEndpointTimeoutInSeconds : _inactivityTimeout;
            try
            {
                var (response, newCnsActivityUri) = await PostUpdateToCnsWithRedirectsHandling(cnsTimeout, cv).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        // An absolute Retry-After date is used as is, and a delta is added to the
                        // current UTC time; with neither, the previous mute window is kept.
                        if (response.Headers.RetryAfter?.Date != null)
                        {
                            _cnsUpdatesMutedUntil = response.Headers.RetryAfter.Date;
                        }
                        else if (response.Headers.RetryAfter?.Delta != null)
                        {
                            _cnsUpdatesMutedUntil = DateTimeOffset.UtcNow + response.Headers.RetryAfter.Delta;
                        }
                        _logger.LogWarning(
                            "PostUpdateToCns CNS responded with {StatusCode} {ReasonPhrase} Retry-After {RetryAfter} ({LogCtx}, CV={CV}, Environment={CnsEnvironment})",
                            (int)response.StatusCode, response.ReasonPhrase, ReadHeaders(response.Headers, "Retry-After"), _logCtx, ReadHeaders(response.Headers, "MS-CV"), ReadHeaders(response.Headers, "X-MS-Environment"));
                    }
                    else
                    {
                        _logger.LogWarning(
                            "PostUpdateToCns CNS responded with {StatusCode} {ReasonPhrase} ({LogCtx}, CV={CV}, Environment={CnsEnvironment})",
                            (int)response.StatusCode, response.ReasonPhrase, _logCtx, ReadHeaders(response.Headers, "MS-CV"), ReadHeaders(response.Headers, "X-MS-Environment"));
                    }
                }
                // A location hint takes precedence over a persisted redirect.
                _cnsActivityUri = LocationHintFromResponse(response, cv) ?? newCnsActivityUri ?? _cnsActivityUri;
                // The reason phrase is captured before the response is disposed, since it becomes
                // the metric result.
                var result = response.ReasonPhrase;
                response.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                // Any exception in the block is logged and turned into the exception's type name
                // instead of propagating.
                _logger.LogError("PostUpdateToCns failed with {Message} ({LogCtx}, CV={CV})", ex.Message, _logCtx, cv);
                return ex.GetType().Name;
            }
        }

        private static bool IsRedirect(HttpResponseMessage response)
        {
            // Only 301, 302, 307 and 308 are followed; other 3xx codes, such as 303, are returned
            // as final responses.
            return response.StatusCode == HttpStatusCode.MovedPermanently ||
                   response.StatusCode == HttpStatusCode.Found ||
                   response.StatusCode == HttpStatusCode.TemporaryRedirect ||
                   response.StatusCode == _permanentRedirectStatusCode;
        }

        /// <summary>
        /// Sends the update, following redirects itself, and returns the final response plus a URI
        /// to persist when the last hop was permanent, else null. The loop stops once redirects
        /// exceeds CnsMaxFollowedRedirects: with a limit of 2, three redirects in a row end the
        /// loop, and the third redirect response is returned with a null URI.
        /// </summary>
        private async Task<(HttpResponseMessage response, Uri uri)> PostUpdateToCnsWithRedirectsHandling(int endpointTimeout, string correlationVector)
        {
            int redirects = 0;
            HttpStatusCode? lastRedirectCode = null;
            Uri lastRedirectLocation = null;
            HttpResponseMessage response = null;
            do
            {
                // The previous hop's response is disposed before the next request; only the
                // returned response stays open, for the caller to dispose.
                response?.Dispose();
                var uri = lastRedirectLocation ?? _cnsActivityUri;
                using (var request = CreateCnsUpdateRequest(uri, _userMri, endpointTimeout, correlationVector))
                {
                    _logger.LogDebug("PostUpdateToCns to {Uri} with timeout {EndpointTimeout} ({LogCtx}, CV={CV})", GetSafeCnsUriForLogging(request.RequestUri), endpointTimeout, _logCtx, correlationVector);
                    response = await _httpClient.SendAsync(request, default).ConfigureAwait(false);
                    if (IsRedirect(response))
                    {
                        var uriFromResponse = response.Headers.Location;
                        var uriFromResponseForLogging = GetSafeCnsUriForLogging(uriFromResponse);
                        var cv = ReadHeaders(response.Headers, "MS-CV");
                        _logger.LogInformation("PostUpdateToCns CNS responded with redirect {StatusCode} to Location {Location} ({LogCtx}, CV={CV})", (int)response.StatusCode, uriFromResponseForLogging, _logCtx, cv);
                        // A missing or relative Location stops following and returns the 3xx
                        // response, which the caller logs as a non-success.
                        if (uriFromResponse == null || !uriFromResponse.IsAbsoluteUri)
                        {
                            _logger.LogWarning(
                                "PostUpdateToCns CNS redirect location URI must be absolute, but was {Location} ({LogCtx}, CV={CV})",
                                uriFromResponseForLogging, _logCtx, cv);
                            return (response, null);
                        }
                        lastRedirectCode = response.StatusCode;
                        lastRedirectLocation = uriFromResponse;
                        ++redirects;
                        // In a do-while, continue jumps to the redirect-count condition, not
                        // straight back to the request.
                        continue;
                    }
                    Uri newUri = null;
                    // Only the last hop's code counts: a 301 followed by a 302 persists nothing,
                    // while a 302 followed by a 308 persists the 308 target.
                    if (lastRedirectCode == HttpStatusCode.MovedPermanently || lastRedirectCode == _permanentRedirectStatusCode)
                    {
                        if (lastRedirectLocation != null)
                        {
                            newUri = lastRedirectLocation;
                        }
                    }
                    return (response, newUri);
                }
            } while (redirects <= _configuration.CnsMaxFollowedRedirects);
            return (response, null);
        }

        private string GetSafeCnsUriForLogging(Uri uri)
        {
            if (uri == null) return string.Empty;
            // A URI on the same path as the activity URI keeps its scheme, host and port but shows
            // the hidden-MRI path; any other URI is cut down to its authority.
            if (uri.AbsolutePath == _cnsActivityUri.AbsolutePath)
            {
                return new Uri(uri, _cnsActivityUriPathForLogging).AbsoluteUri;
            }
            return uri.GetLeftPart(UriPartial.Authority) + "/...<trimmed>";
        }

        private HttpRequestMessage CreateCnsUpdateRequest(Uri cnsActivityUri, string userMri, int timeout, string cv)
        {
            // The body is {"timeout":N}, written without a BOM into a pooled stream; leaveOpen
            // keeps the stream usable after the writers are disposed.
            var memoryStream = _memoryStreamFactory.GetStream(_bufferSize);
            using (var sw = new StreamWriter(memoryStream, EncodingUtil.Utf8WithoutBom, bufferSize: _bufferSize, leaveOpen: true))
            using (var writer = new JsonTextWriter(sw) { Formatting = Formatting.None })
            {
                new JsonSerializer().Serialize(writer, new { timeout });
            }
            // Rewound so that StreamContent sends from the start rather than from the end of the
            // JSON.
            memoryStream.Seek(0, SeekOrigin.Begin);
            var requestContent = new StreamContent(memoryStream, _bufferSize);
            requestContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            // The stream belongs to the content, which the request disposes, so the using around
            // this call in the redirect loop releases it.
            return new HttpRequestMessage(HttpMethod.Post, cnsActivityUri)
            {
                Content = requestContent,
                Headers =
                {
                    {"On-Behalf-Of", userMri },
                    {"MS-CV", cv }
                }
            };
        }

        private static string ReadHeaders(System.Net.Http.Headers.HttpHeaders headers, string headerName)
        {
            // Multiple values are joined with '|', and an absent header yields an empty string, so
            // the log templates always get a value.
            if (!headers.TryGetValues(headerName, out var values)) return string.Empty;
            return string.Join("|", values);
        }

        private Uri ActivityUriForLocationHint(string baseUri)
        {
            // The hint supplies the host; scheme, port and path are overwritten, the path being
            // rebuilt for this user and endpoint.
            return new UriBuilder(baseUri)
            {
                Scheme = Uri.UriSchemeHttps,
                Port = 444,
                Path = "/users/" + _userMri + "/endpoints/" + _endpointId + "/active",
            }.Uri;
        }

        private Uri LocationHintFromResponse(HttpResponseMessage response, string correlationVector)
        {
            if (response.Headers.TryGetValues("X-MS-User-Location-Hint", out var locationHints))
            {
                _logger.LogInformation("LocationHintFromResponse: Received location hints: [{LocationHints}] ({LogCtx}, CV={CV})", string.Join(", ", locationHints), _logCtx, correlationVector);
                // Only the first hint is used, even when several are logged; a hint that
                // UriBuilder cannot parse yields null, so the caller keeps the redirect or current
                // URI.
                string locationHint = locationHints.First();
                try
                {
                    return ActivityUriForLocationHint(locationHint);
                }
                catch (UriFormatException)
                {
                    _logger.LogWarning("LocationHintFromResponse failed to parse location hint received from CNS: {LocationHint} ({LogCtx}, CV={CV})", locationHint, _logCtx, correlationVector);
                }
            }

            return null;
        }
    }
}
