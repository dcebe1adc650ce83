/*
 * Sends one connection's user activity and disconnection to the Forwarder service as compact JSON
 * over HTTPS. Both go through SendToForwarder, which builds the request, sends it and records a
 * latency and status metric. Both sends first consult the client filter and send nothing for a
 * client it rejects. Periodic resends are muted while the last attempt is more recent than
 * UserActivityForwardingMutePeriod, and each activity send restarts that window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Common.Config;
using Common.DataStructures;
using Common.Outbound;
using Common.Pooling;
using Common.Util;
using Common.WebSocketTunnel;
using Microsoft.CommonSchema.Services.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using Newtonsoft.Json;
using TrouterLibrary.Forwarder.UserActivity;
using TrouterLibrary.Interfaces;

#nullable enable

namespace TrouterLibrary.Trouter.UserActivity
{
    /// Trouter client to Forwarder decides who has the user and send activity reports accordingly
    /// Store State in thread-safe manner from Reporter (Trouter) when user changes state
    /// Only forward state change events to Forwarder (not every single GET request)
    public class UserActivityForwarderClient : IUserActivityClient
    {
        private readonly IRequestSender _requestSender;
        private readonly ITrouterConfiguration _configuration;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        private readonly string _logCtx;
        private readonly ITrouterMetrics _metrics;
        private readonly string _userName;
        private readonly string _endpointId;
        private readonly string _tenantId;
        private readonly string _allocationUrl;

        private readonly IClientFilter.ClientInfo _clientInfo;
        private readonly IClientFilter _clientFilter;
        private readonly string _tcid;
        private readonly long _connectionCreatedAt;
        private readonly Uri _forwarderActivityUri;
        private readonly Uri _forwarderDisconnectionUri;

        /// <summary>
        /// Time of the last send attempt, null until the first one; resends are compared against
        /// it.
        /// </summary>
        private DateTimeOffset? _forwarderLastAttemptedOn;

        public UserActivityForwarderClient(IRequestSender requestSender, ITrouterConfiguration configuration, ILoggerFactory loggerFactory, ILogger logger, string logCtx, ITrouterMetrics metrics, string userName, string endpointId, string tenantId, string allocationUrl, IClientFilter.ClientInfo clientInfo, IClientFilter clientFilter, string tcid, long connectionCreatedAt)
        {
            _requestSender = requestSender;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            _logger = logger;
            _logCtx = logCtx;
            _metrics = metrics;
            _userName = userName;
            _endpointId = endpointId;
            _tenantId = tenantId;
            _allocationUrl = allocationUrl;
            _clientInfo = clientInfo;
            _clientFilter = clientFilter;
            _tcid = tcid;
            _connectionCreatedAt = connectionCreatedAt;
            _forwarderActivityUri = new Uri($"https://{configuration.ForwarderCName}:{configuration.PortForwarder}/useractivity/activity");
            _forwarderDisconnectionUri = new Uri($"https://{configuration.ForwarderCName}:{configuration.PortForwarder}/useractivity/disconnection");
        }

        public async Task SendActivity(UserActivityEvent activity, bool isResend)
        {
            if (!_clientFilter.IsAllowed(_clientInfo))
            {
                // A rejected client records a zero-duration metric labeled with its client info
                // and sends nothing.
                _metrics.SendUserActivityForwarderMetric(0, $"Disabled {_clientInfo}");
            }
            else
            {
                if (isResend)
                {
                    // Subtracting from a null time gives null, so a resend before any attempt is
                    // never muted; e.g. with a 60 s mute period, a resend 20 s after the last
                    // attempt is muted and one after 90 s is sent.
                    var span = DateTimeOffset.UtcNow - _forwarderLastAttemptedOn;
                    var mutePeriod = _configuration.UserActivityForwardingMutePeriod;
                    // Skip redundant traffic, since Forwarder likely already received activity
                    if (span is not null && span < mutePeriod)
                    {
                        _metrics.SendUserActivityForwarderMetric(0, "Muted");
                        return;
                    }
                }

                // Set before sending, so an attempt that fails or throws still starts a new mute
                // window, and a first report also mutes resends that follow soon after it.
                _forwarderLastAttemptedOn = DateTimeOffset.UtcNow;
                
                // Label used only in the log lines, marking resends as periodic.
                var what = activity.ToString() + (isResend ? " (periodic)" : string.Empty);

                // Timestamp is the send time while StateTimestamp is when the event was created.
                // State is taken as non-null because the reporter passes only events that have a
                // state. Each send increments the event's correlation vector, so repeated sends of
                // one event carry distinct values.
                await SendToForwarder(
                    "PUT",
                    _forwarderActivityUri,
                    new UserActivityUpdate
                    {
                        Endpoint = _endpointId,
                        UserName = _userName,
                        AllocationUrl = _allocationUrl,
                        Tcid = _tcid,
                        ActivityState = activity.State!,
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        StateTimestamp = activity.Timestamp,
                        ConnectionCreatedAt = _connectionCreatedAt,
                        TenantId = _tenantId,
                    },
                    what,
                    activity.CorrelationVector.Increment()
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false without sending for a rejected client, and true after sending otherwise,
        /// whatever the response status; the reporter uses this result to decide whether to record
        /// its disconnect metric. A fresh correlation vector is created for each disconnect.
        /// </summary>
        public async Task<bool> SendDisconnect(long lastSeenAt, UserActivityEvent lastUserActivityEvent) {
            if (!_clientFilter.IsAllowed(_clientInfo)) return false;

            var cv = new CorrelationVector(CorrelationVectorVersion.V1);

            await SendToForwarder(
                "POST",
                _forwarderDisconnectionUri,
                new UserActivityDisconnection
                {
                    Endpoint          = _endpointId,
                    UserName          = _userName,
                    AllocationUrl     = _allocationUrl,
                    Tcid              = _tcid,
                    LastSeenAt        = lastSeenAt,
                    Timestamp         = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    StateTimestamp    = lastUserActivityEvent.Timestamp,
                    ConnectionCreatedAt = _connectionCreatedAt,
                    TenantId            = _tenantId,
                },
                "Disconnect",
                cv.Value
            ).ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Clears the last attempt time so the next resend is not muted.
        /// </summary>
        internal void UnmuteForTesting()
        {
            _forwarderLastAttemptedOn = null;
        }

        private async Task SendToForwarder(string method, Uri uri, object content, string what, string cv)
        {
            // Request lifetime comes from UserActivityForwardingRequestTtl; the correlation vector
            // and the client's product context go out as headers.
            var request = new TrouterRequestContext(_loggerFactory)
            {
                RequestTtl = _configuration.UserActivityForwardingRequestTtl,
                HttpMethod = method
            };
            request.RequestHeaders["MS-CV"] = cv;
            request.RequestHeaders["MS-IC3-Product"] = _clientInfo.ProductContext;

            // The body is serialized into a pooled stream. The writer must be flushed before the
            // bytes are copied or buffered JSON would be missing, and the copy is taken inside the
            // using blocks, before the stream is released.
            using (var stream = new SlabOutputStream())
            {
                using (var streamWriter = new StreamWriter(stream, EncodingUtil.Utf8WithoutBom))
                using (var jsonWriter = new JsonTextWriter(streamWriter))
                {
                    jsonWriter.Formatting = Formatting.None;
                    new JsonSerializer().Serialize(jsonWriter, content);
                    await jsonWriter.FlushAsync().ConfigureAwait(false);
                    request.RequestBody = stream.CopyBytes();
                }
            }

            _logger.LogDebug("SendToForwarder {What}, sending request to {Uri} ({LogCtx}, CV={CV})",
                             what, uri, _logCtx, cv);

            // Sent with default request parameters and no cancellation; no exception is caught
            // here, so failures reach the reporter's awaited Task.WhenAll.
            var response = await _requestSender.SendDirectlyAsync(uri, request, new RequestParameters(), default)
                                               .ConfigureAwait(false);
            // Records the outgoing duration in whole milliseconds and the status code as its
            // decimal number, e.g. "200".
            _metrics.SendUserActivityForwarderMetric((long)response.OutgoingDuration.TotalMilliseconds, response.StatusCode.ToString("D"));

            _logger.LogInformation("SendToForwarder {What}, {Uri} responded with {StatusCode} ({LogCtx}, CV={CV})",
                                   what, uri, response.StatusCode, _logCtx, cv);
        }
    }
}
