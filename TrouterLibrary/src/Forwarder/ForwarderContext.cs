/*
 * Per-request state for a request the forwarder handles: identifiers, timings, discovery results
 * and the channel on which its responses arrive. The log prefix is rebuilt whenever the client
 * CName or correlation vector changes, so log lines carry the current values. GetRequestType
 * reduces the short URL to a label by trying fixed prefixes, then the first path segment, then a
 * length-capped cut, falling back to the client CName when a candidate is empty, too long or all
 * digits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using Common.DataStructures;
using Common.RoutingTable;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;

namespace TrouterLibrary.Forwarder
{
    public sealed class ForwarderContext : TrouterRequestContext
    {
        /// <summary>
        /// Candidate parts of this length or longer are rejected, and the length-capped fallback
        /// takes at most this many characters.
        /// </summary>
        private const int _maxTypeLength = 20;
        private const string _DefaultApiVersion = "v1";

        private static readonly char[] _csaRequestSeparators = { '/', '-' };

        private string? _clientCName;
        private string? _cv;

        /// <summary>
        /// A forwarded request of the given delivery id for the given connection; its responses
        /// are written to <see cref="ResponseChannel"/> until <see cref="FinishedToken"/> fires.
        /// </summary>
        public ForwarderContext(ILoggerFactory loggerFactory, string deliveryId, string connectionId)
            : base(loggerFactory)
        {
            DeliveryID = deliveryId;
            ConnectionId = connectionId;
            // Unbounded, so writing a response never waits for a reader.
            ResponseChannel = Channel.CreateUnbounded<TrouterResponseContext>();
            FinishedToken = new CancellationTokenSource();
            // Builds the prefix now so LogPrefix has a value before any setter has run.
            UpdateLogPrefix();
        }

        public string ApiVersion { get; set; } = _DefaultApiVersion;

        public bool IsAuthenticated { get; set; }

        public DateTime RequestStarted { get; set; }

        public int DiscoveredTrouters;
        public bool AtLeastOneTrouterIsHealthy;
        /// <summary>
        /// Volatile so that a write on one thread is seen by readers on other threads.
        /// </summary>
        public volatile bool GetMappingSucceeded;

        public bool WasMessageStoreUsed;

        public long TotalDuration { get; set; }

        public string? ClientCName
        {
            get { return _clientCName; }
            set
            {
                _clientCName = value;
                UpdateLogPrefix();
            }
        }

        public string? HttpScheme { get; set; }

        private string? _logPrefix;

        public string? EndpointId { get; set; }

        public string? CV
        {
            get { return _cv; }
            set
            {
                _cv = value;
                UpdateLogPrefix();
            }
        }

        public Channel<TrouterResponseContext>? ResponseChannel { get; private set; }

        public CancellationTokenSource FinishedToken { get; }

        /// <summary>
        /// Runs from the creation of the request until its discovery results are stored.
        /// </summary>
        public Stopwatch GetMappingStopwatch { get; } = Stopwatch.StartNew();

        /// <summary>
        /// What each mapping store answered for the connection; null until discovery ran.
        /// </summary>
        public IReadOnlyList<MappingResult>? DiscoveryResults { get; private set; }

        public void StoreDiscoveryParameters(IReadOnlyList<MappingResult> mappingResults)
        {
            // Stopping here fixes the measured time at the moment discovery results arrive; a
            // second call leaves the stopped watch as it is and replaces the results.
            GetMappingStopwatch.Stop();
            DiscoveryResults = mappingResults;
        }

        private void UpdateLogPrefix()
        {
            _logPrefix = "connid=" + ConnectionId + "; deliveryId=" + DeliveryID + "; clientCname=" + _clientCName + ", CV=" + _cv + " ";
        }

        public override string LogPrefix()
        {
            return _logPrefix!;
        }

        public override void SetRequestHeaders(IOwinContext context)
        {
            base.SetRequestHeaders(context);
            // Runs after the base call, which fills RequestHeaders; assigning through CV also
            // refreshes the log prefix.
            CV = RequestHeaders["MS-CV"];
        }

        /// <summary>
        /// Determines type of request based on ShortUrl.
        /// </summary>
        public string? GetRequestType()
        {
            // Slashes are trimmed from both ends, e.g. "/foo/bar/" becomes "foo/bar"; a URL made
            // only of slashes trims to empty and falls back to the client CName.
            string? clientRequestType = ShortUrl.Trim(new char[] { '/' });
            if (clientRequestType.Length == 0)
            {
                return ClientCName;
            }

            if (clientRequestType.StartsWith("TeamsUnifiedPresenceService", StringComparison.Ordinal))
            {
                return "UnifiedPresence";
            }

            // "csa" is tried before "callAgent". With "csa/abc-join" the part after the last '/'
            // or '-' gives "csa_join", while in "csa/123" the numeric tail is ignored, giving just
            // "csa".
            string? requestTypeByPrefix =
                GetCallingRequestType(clientRequestType, "csa")
                ?? GetCallingRequestType(clientRequestType, "callAgent");
            if (requestTypeByPrefix != null)
            {
                return requestTypeByPrefix;
            }

            // With "users/42/messages" the first segment "users" is returned. If the first segment
            // is blank, all digits or 20 or more characters, the client CName is joined to a
            // usable last part instead, e.g. "12345/status" gives the CName followed by "_status".
            int separator = clientRequestType.IndexOf('/');
            if (separator != -1)
            {
                string requestTypeByFirstPart = clientRequestType.Substring(0, separator);
                if (ShouldBeIgnored(requestTypeByFirstPart))
                {
                    return JoinWithUnderscore(ClientCName!, GetLastPart(clientRequestType)!);
                }

                return requestTypeByFirstPart;
            }

            // Without a slash, at most 20 characters are taken, but a cut of exactly 20 is then
            // rejected by ShouldBeIgnored. Any slash-free URL of 20 or more characters therefore
            // maps to the client CName, while "presence" stays "presence".
            string requestTypeByLength = clientRequestType.Substring(0, Math.Min(_maxTypeLength, clientRequestType.Length));

            return ShouldBeIgnored(requestTypeByLength) ? ClientCName : requestTypeByLength;
        }

        private static string? GetCallingRequestType(string shortUrl, string prefix)
        {
            if (shortUrl.StartsWith(prefix, StringComparison.Ordinal))
            {
                return JoinWithUnderscore(prefix, GetLastPart(shortUrl)!);
            }

            return null;
        }

        private static string JoinWithUnderscore(string left, string right)
        {
            return ShouldBeIgnored(right)
                ? left
                : $"{left}_{right}";
        }

        /// <summary>
        /// Null, blank, all-digit and 20-or-more-character values are unusable, e.g. "12345" or a
        /// long token.
        /// </summary>
        private static bool ShouldBeIgnored(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Length >= _maxTypeLength
                                                    || value.All(char.IsDigit);
        }

        /// <summary>
        /// Returns the text after the last '/' or '-', or null when there is no separator or that
        /// text is unusable, e.g. "a/b-c" gives "c".
        /// </summary>
        private static string? GetLastPart(string value)
        {
            int lastIndexOf = value.LastIndexOfAny(_csaRequestSeparators);
            if (lastIndexOf != -1)
            {
                string part = value.Substring(lastIndexOf + 1);

                if (!ShouldBeIgnored(part))
                {
                    return part;
                }
            }

            return null;
        }
    }
}
