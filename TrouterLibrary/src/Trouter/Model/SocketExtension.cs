/*
 * Holds the mutable state of one socket connection as public fields that other code reads and
 * writes directly: identity, client header, timing, forwarding counters, authorization and
 * disconnection details. Only the per-minute rate limiter is fixed at construction. Dispose
 * releases the cancellation source and the authorization validator.
 */
using Common.RateLimiter;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.UserActivity;
using Common.Tracking;

namespace TrouterLibrary.Trouter.Model
{
    public sealed class SocketExtension : IDisposable
    {
        public string ConnectionId;
        public string ConnectedClientID;
        public string ServiceVersion;
        public TimeSpan UpstreamClientTimeout;
        public string ShortUserAgent;
        public string EntryPointType;
        public Stopwatch ConnectionStopwatch;
        public DateTime AllocationTime;
        public DateTime ExpirationTime;
        public DateTime SignatureExpiryDate;
        public TrouterClientHeader ClientHeader;
        public string IPAddress;
        public CancellationTokenSource DisconnectionCancellationSource;
        public bool IsQuickConnect;
        public AuthAllocation ProxiedAllocation;
        public bool IsExpirationWarningSent;
        public DateTime LastForwardingDate;
        public int ActiveForwardingRequests;
        public ServerInitiatedDisconnectReason ServerInitiatedDisconnectReason;
        public readonly TimeSliceRateLimiter PerMinuteRateLimiter;
        public string ClientCorrelationID;
        public string ConnectionAttempt;
        public TimingDetails DebuggingTimingDetails;
        public bool IsIpv6;
        public string UnverifiedTenantId;
        public bool ConnectedToWrongNode;
        public long ConnectedTimestamp;
        public byte[] UsernameHash; // Nullable
        public string Username;
        public IUserActivityReporter UserActivityReporter;
        public string EndpointID;
        public ISocketAuthorizationValidator SocketAuthorizationValidator;

        public SocketExtension(ITrouterConfiguration config, TimeSliceRateLimiter rateLimiter = null)
        {
            // An injected limiter wins. The ?? operator reads config only when no limiter is
            // given, so a caller that passes a limiter may pass a null config. The default limiter
            // allows config.MaxForwardingPerMinutePerConnection per one-minute slice.
            PerMinuteRateLimiter = rateLimiter ?? new TimeSliceRateLimiter(TimeSpan.FromMinutes(1.0), config.MaxForwardingPerMinutePerConnection);
        }

        public void Dispose()
        {
            // Both disposals are null-conditional, so Dispose works on an extension whose source
            // or validator was never set. No other field, UserActivityReporter included, is
            // disposed here.
            DisconnectionCancellationSource?.Dispose();
            SocketAuthorizationValidator?.Dispose();
        }
    }
}
