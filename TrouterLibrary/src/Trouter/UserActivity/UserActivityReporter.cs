/*
 * Fans out one connection's user activity to its activity clients: the Forwarder client always,
 * plus a CNS client when CnsBaseUri is configured. ReportActivity stores the event as the last one
 * and sends it to every client at once. Tick resends the last event, and ReportDisconnect sends a
 * disconnection carrying the last event's timestamp. Both do nothing until an event with a state
 * has been reported, except that Tick on a v3 long-poll connection sends an implicit current-state
 * event.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Common.Outbound;
using Common.Pooling;
using Common.WebSocketTunnel;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using TrouterLibrary.Interfaces;

#nullable enable

namespace TrouterLibrary.Trouter.UserActivity
{
    /// User-activity are sent to:
    ////    1. Trouter (us) ------------ IUserActivityReporter.ReportActivity()
    ////    2. Forwarder --------------- IUserActivityClient.SendActivity called from
    ////    3. Forwarder from Trouter side:
    ////      Client down detection ----- IUserActivityReporter.ReportDisconnect()
    ////      Periodically re-send ------ IUserActivityReporter.Tick()
    /// 

    public sealed class UserActivityReporter : IUserActivityReporter
    {
        /// <summary>
        /// Clients that every operation fans out to; the Forwarder client comes first.
        /// </summary>
        private readonly IUserActivityClient[] _clients;
        private readonly ITrouterMetrics _metrics;
        private readonly ILogger _logger;
        private readonly string _logCtx;
        private readonly string _serviceVersion;

        /// <summary>
        /// Last reported event, swapped atomically by ReportActivity and read without locking by
        /// Tick and ReportDisconnect.
        /// </summary>
        private UserActivityEvent? _lastActivityEvent;

        internal UserActivityReporter(IUserActivityClient[] clients, ITrouterMetrics metrics, ILogger logger, string logCtx, string serviceVersion)
        {
            _clients = clients;
            _metrics = metrics;
            _logger = logger;
            _logCtx = logCtx;
            _serviceVersion = serviceVersion;
        }

        public static UserActivityReporter CreateDefaultUserActivityReporter(
            string userName,
            string endpointId,
            string tenantId,
            string connectionId,
            string allocationUrl,
            string instanceId,

            IClientFilter.ClientInfo clientInfo,
            IClientFilter forwarderClientFilter,
            IClientFilter cnsClientFilter,

            IRequestSender requestSender,
            IHttpClient httpClient,
            ITrouterConfiguration configuration,

            ILoggerFactory loggerFactory,
            ITrouterMetrics metrics,
            IRecyclableMemoryStreamFactory memoryStreamFactory,

            DateTimeOffset currentDateTime)
        {
            // Fails fast when the service version is missing, since every metric later passes it
            // as non-null.
            Throws.IfNull(clientInfo.ServiceVersion);

            var logger = loggerFactory.CreateLogger(nameof(UserActivityReporter));

            // The connection's creation time in Unix milliseconds joins the instance id to form
            // the tcid, e.g. 12345 and "i1" give "12345_i1". The log context combines endpoint,
            // connection and tcid for every log line.
            var connectionCreatedAt = currentDateTime.ToUnixTimeMilliseconds();
            var tcid = $"{connectionCreatedAt:D}_{instanceId}";
            var logCtx = $"EPID={endpointId}, CID={connectionId}, TCID={tcid}";

            IUserActivityClient[] allClients;
            IUserActivityClient forwarderClient = new UserActivityForwarderClient(
                requestSender,
                configuration,

                loggerFactory,
                logger,
                logCtx,
                metrics,

                userName,
                endpointId,
                tenantId,
                allocationUrl,

                clientInfo,
                forwarderClientFilter,
                tcid,
                connectionCreatedAt);
            // Without a CNS base URI only the Forwarder client is created; otherwise a CNS client
            // is added, with its own filter and the user name prefixed as the sender.
            if (string.IsNullOrEmpty(configuration.CnsBaseUri))
            {
                allClients = new[] {
                    forwarderClient
                };
            } else
            {
                string sender = "8:" + userName;
                IUserActivityClient cnsClient = new UserActivityCnsClient(
                    httpClient,
                    configuration,

                    metrics,
                    logger,
                    logCtx,

                    sender,
                    clientInfo,
                    memoryStreamFactory,
                    cnsClientFilter,
                    endpointId);

                allClients = new[] {
                    forwarderClient,
                    cnsClient
                };
            }

            var reporter = new UserActivityReporter(
                allClients,
                metrics,
                logger,
                logCtx,
                clientInfo.ServiceVersion);

            logger.LogInformation("UserActivityReporter created with {NumClients} targets, {ClientInfo} ({LogCtx})",
                                    allClients.Length, clientInfo, logCtx);
            return reporter;
        }

        /// Trouter sends user activity event to Forwarder:
        ///     Leverage <see cref="ForwarderTrouterInterface.ReceiveUserActivity"> endpoint to mark users as active/inactive
        /// Triggered by Trouter-Client messages by Get/Long-Poll, etc.
        public async Task ReportActivity(UserActivityEvent activity, [CallerMemberName] string? eventSource = null)
        {
            // A null event or a null state throws; since the State setter turns unrecognized
            // states into null, an unknown state also throws here.
            var activityState = activity?.State
                ?? throw new ArgumentException($"State is null", nameof(activity));

            _logger.LogInformation("ReportActivity {Activity} ({LogCtx})", activity, _logCtx);

            // Stores the new event and takes the previous one in one atomic step, so each of
            // several concurrent reports compares against a different predecessor. isActualChange
            // is true when the state differs, e.g. active after inactive, and also for the first
            // report.
            var lastActivity = Interlocked.Exchange(ref _lastActivityEvent, activity);
            var isActualChange = !activityState.Equals(lastActivity?.State, StringComparison.Ordinal);
            
            // Each report goes to every client whether or not the state changed; the change flag
            // feeds only the metric. If any send throws, the awaited exception propagates and no
            // metric is recorded.
            await Task.WhenAll(_clients.Select(r => r.SendActivity(activity, isResend: false)))
                      .ConfigureAwait(false);

            _metrics.SendUserActivityEvent("ReportActivity", eventSource, activityState, isActualChange, _serviceVersion!);
        }
        
        public async Task Tick(TransportType transportType, [CallerMemberName] string? eventSource = null)
        {
            var activity = _lastActivityEvent;
            if (activity?.State is null)
            {
                // The implicit event is sent but not stored, so later ticks build a new one until
                // a real report arrives.
                if (_serviceVersion == "v3" && transportType.IsLongPoll())
                    activity = UserActivityEvent.Implicit();
                else
                {
                    // Should not be a problem, Activity Event should be send next round when I ACTUALLY populate it!
                    _logger.LogDebug("Tick received, but no activity reported yet ({LogCtx})", _logCtx);
                    return;
                }
            }

            _logger.LogDebug("Tick {Activity} ({LogCtx}, transport={Transport})", activity, _logCtx, transportType);
            // Sent as resends, so the Forwarder client may mute them within its mute period.
            await Task.WhenAll(_clients.Select(r => r.SendActivity(activity, isResend: true)))
                      .ConfigureAwait(false);

            _metrics.SendUserActivityEvent("Tick", eventSource, activity.State!, false /*isActualChange*/, _serviceVersion!);
        }

        public async Task ReportDisconnect(long lastSeenAt, [CallerMemberName] string? eventSource = null)
        {
            // No user activity event has sent.
            var userActivity = _lastActivityEvent;
            if (userActivity?.State is null) return;

            _logger.LogInformation("ReportDisconnect lastSeenAt: {LastSeenAt} ({Activity}, {LogCtx})", lastSeenAt, userActivity, _logCtx);

            // Each client decides on its own; the Forwarder client returns false when its filter
            // rejects the client.
            var results = await Task.WhenAll(_clients.Select(r => r.SendDisconnect(lastSeenAt, userActivity)))
                                   .ConfigureAwait(false);

            // The metric is recorded only if at least one client returned true.
            if (Array.Exists(results, static r => r))
                _metrics.SendUserActivityEvent("ReportDisconnect", eventSource, userActivity.State, false /*isActualChange*/, _serviceVersion!);
        }

        /// <summary>
        /// Returns the internal array itself, not a copy.
        /// </summary>
        internal IUserActivityClient[] GetActivityClients()
        {
            return _clients;
        }
    }
}
