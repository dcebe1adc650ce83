/*
 * Decides whether a client may perform an action and reports the outcome. Both public overloads
 * feed one private AuthorizeAsync. It checks for a missing identity, then a missing username, then
 * a throttled user, and stops at the first failure. Each failure goes through Report, which emits
 * a metric, a big-data event and a log line; success emits only the metric. The two overloads
 * differ only in where the tenant used for failure reporting comes from.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Time;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.BigData;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.PolicyController
{
    public sealed class PolicyControllerService : IPolicyController
    {
        private readonly ILogger _logger;
        private readonly IThrottlingCache _throttlingCache;
        private readonly IBigDataClient _bigDataClient;
        private readonly ITrouterMetrics _metrics;

        public PolicyControllerService(ILoggerFactory loggerFactory, IThrottlingCache throttlingCache,
                IBigDataClient bigDataClient, ITrouterMetrics metrics)
        {
            this._logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger("PolicyController");
            this._throttlingCache = Throws.IfNull(throttlingCache, nameof(throttlingCache));
            this._bigDataClient = Throws.IfNull(bigDataClient, nameof(bigDataClient));
            this._metrics = Throws.IfNull(metrics, nameof(metrics));
        }

        /// <inheritdoc cref="IPolicyController.AuthorizeAsync(IClientIdentity, string, ActionType)"/>
        public Task<(HttpStatusCode httpCode, string skypeId, string tenantId, bool enforceCae)> AuthorizeAsync(
                IClientIdentity clientIdentity, string ccid, ActionType actionType
        )
        {
            // The tenant accessor reads the identity's own tenant here. It is invoked only on
            // failure paths, for reporting.
            return this.AuthorizeAsync(Throws.IfNull(clientIdentity, nameof(clientIdentity)),
                    () => clientIdentity.GetTenantId(), ccid, actionType);
        }

        /// <inheritdoc cref="IPolicyController.AuthorizeAsync(IHandshakeRequest, string, ActionType)"/>
        public Task<(HttpStatusCode httpCode, string skypeId, string tenantId, bool enforceCae)> AuthorizeAsync(
                IHandshakeRequest handshakeRequest, string ccid, ActionType actionType
        )
        {
            // ClientIdentity may be null here, and the shared method turns that into a 401.
            // Reporting uses the handshake's unverified tenant, so a failure still carries a
            // tenant even when there is no identity.
            return this.AuthorizeAsync(Throws.IfNull(handshakeRequest, nameof(handshakeRequest)).ClientIdentity,
                    () => handshakeRequest.UnverifiedTenantId(), ccid, actionType);
        }

        /// <summary>
        /// Returns the status together with the skype id, tenant id and EnforceCae flag. The two
        /// 401 cases return nulls and false; the 403 and 200 cases carry the resolved user.
        /// </summary>
        private async Task<(HttpStatusCode httpCode, string skypeId, string tenantId, bool enforceCae)>
                AuthorizeAsync(IClientIdentity identity, Func<string> tenantIdAccessor, string ccid, ActionType actionType)
        {
            var logCtx = $"(ccid={ccid})";
            // Started before any check, so the elapsed time in a reported event covers whichever
            // checks ran before the failure, including the throttling lookup.
            var stopwatch = PerfStopwatch.StartNew();

            if (identity == null)
            {
                this.Report(tenantIdAccessor(), ccid, actionType, logCtx, stopwatch, "unauthorized", HttpStatusCode.Unauthorized, null, LogLevel.Information, "No identity received from ClientAuthMiddleware");
                return (HttpStatusCode.Unauthorized, null, null, false);
            }

            var skypeId = identity.GetUsername();
            if (string.IsNullOrEmpty(skypeId))
            {
                // Both null and empty usernames land here, and this failure is logged at Error
                // while the others log at Information.
                this.Report(tenantIdAccessor(), ccid, actionType, logCtx, stopwatch, "no_username", HttpStatusCode.Unauthorized, null, LogLevel.Error, $"Expected username in client identity but got `{(skypeId ?? "<null>")}`");
                return (HttpStatusCode.Unauthorized, null, null, false);
            }

            var tenantId = identity.GetTenantId();
            // Throttling is keyed by user, the identity's tenant and the action's invariant
            // string, and the lookup is awaited before any success result.
            if (await this._throttlingCache.IsUserActionThrottledAsync(skypeId, tenantId, actionType.ToInvariantString()).ConfigureAwait(false))
            {
                this.Report(tenantIdAccessor(), ccid, actionType, logCtx, stopwatch, "throttled", HttpStatusCode.Forbidden, skypeId, LogLevel.Information, $"User request is throttled");
                // A throttled user is still identified: the 403 result carries the skype id,
                // tenant id and EnforceCae, unlike the 401 cases.
                return (HttpStatusCode.Forbidden, skypeId, tenantId, identity.EnforceCae);
            }

            // Success records only the metric; no big-data event or log line is written on this
            // path.
            this._metrics.SendClientActionResultMetric("success", actionType.ToInvariantString());
            return (HttpStatusCode.OK, skypeId, tenantId, identity.EnforceCae);
        }

        /// <summary>
        /// Shared failure reporting. userId is null when the username was not yet known, and the
        /// elapsed time comes from the stopwatch started on entry.
        /// </summary>
        private void Report(string tenantId, string ccid, ActionType actionType, string logCtx, PerfStopwatch stopwatch, string result, HttpStatusCode resultCode, string userId, LogLevel messageLevel, string message)
        {
            this._metrics.SendClientActionResultMetric(result, actionType.ToInvariantString());
            this._bigDataClient.SendClientActionEvent(actionType.ToInvariantString(), stopwatch.ElapsedMilliseconds, resultCode, result, userId, ccid, tenantId);
            this._logger.Log(messageLevel, $"{message} ({logCtx})");
        }
    }
}
