/*
 * Builds telemetry EventProperties for connects, disconnects, unexpected upstream responses,
 * failed connection attempts, large-request rejections and policy-controller client actions. Every
 * builder starts from CreateEvent, which stamps the event name plus the instance IP and a fixed
 * server tag. It then adds properties read from the socket's SocketExtension, the upstream
 * response or the caller's arguments. The AddSourceIP and AddClientHeader overloads add their
 * fields only when the source is present, so the same helpers serve socket-based events and the
 * failed-attempt event, which has no socket. Username is tagged with PiiKind.Identity and clientIp
 * with an IP kind; the other fields use PiiKind.None.
 */
using System;
using System.Globalization;
using System.Net;

using Microsoft.Applications.Events;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using Common.Config;
using Common.DataStructures;
using Common.Tracking;
using Common.Util;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.BigData
{
    public class BigDataEventBuilder : IEventBuilder
    {
        /// <summary>
        /// Fixed event names. EventNameTpcPrefix is completed by the action passed to
        /// BuildClientActionEvent.
        /// </summary>
        public const string EventNameConnected = "elrivio_trouter_connected";
        public const string EventNameDisconnected = "elrivio_trouter_disconnected";
        public const string EventNameUnexpectedResponse = "elrivio_trouter_unexpected_response";
        public const string EventNameFailedConnectionAttempt = "elrivio_trouter_failed_connection_attempt";
        public const string EventNameLargeRequestProtector = "elrivio_trouter_large_request_protector";
        public const string EventNameTpcPrefix = "elrivio_trouter_policy_controller_";
        private readonly ILogger _logger;

        /// <summary>
        /// Protected so that a subclass overriding CreateEvent can read environment data.
        /// </summary>
        protected readonly IEnvironmentInfo _environmentInfo;

        public BigDataEventBuilder(ILoggerFactory loggerFactory, IEnvironmentInfo environmentInfo)
        {
            _logger = loggerFactory.CreateLogger("BigDataBuilder");
            _environmentInfo = environmentInfo;
        }

        /// <summary>
        /// Virtual so a subclass can change the common properties. Every Build method goes through
        /// it, so a change here reaches every event.
        /// </summary>
        protected virtual EventProperties CreateEvent(string eventName)
        {
            var eventData = new EventProperties
            {
                Name = eventName,
            };

            var instanceIp = (_environmentInfo.IPAddress ?? new IPAddress(0)).ToString();
            eventData.SetProperty("instanceIp", instanceIp, PiiKind.None);
            eventData.SetProperty("server", "csharp", PiiKind.None);
            return eventData;
        }

        /// <summary>
        /// Logs a warning and returns null, rather than throwing, when the socket or its extension
        /// is missing, so callers can receive a null event.
        /// </summary>
        public EventProperties BuildConnectedEvent(ISocket socket)
        {
            if (socket == null)
            {
                _logger.LogWarning("Socket is null in BuildConnectedEvent");
                return null;
            }

            // A direct cast: an Extension of another type throws InvalidCastException, while a
            // null Extension reaches the null check below.
            var extension = (SocketExtension)socket.Extension;

            if (extension == null)
            {
                _logger.LogWarning("Socket extension is null in BuildConnectedEvent");
                return null;
            }

            var eventData = CreateEvent(EventNameConnected);

            // logging-specific attributes
            eventData.SetProperty("connectionId", extension.ConnectionId, PiiKind.None);
            eventData.SetProperty("connectedClientId", extension.ConnectedClientID, PiiKind.None);
            eventData.SetProperty("apiVersion", extension.ServiceVersion, PiiKind.None);
            eventData.SetProperty("connectionType", socket.TransportType.ToInvariantString(), PiiKind.None);
            // Connection duration rounded up to whole milliseconds, e.g. 1234.2 becomes "1235".
            eventData.SetProperty("serverDurationMs", RoundUpToInvariantString(extension.ConnectionStopwatch.Elapsed.TotalMilliseconds), PiiKind.None);
            eventData.SetProperty("clientCorrelationID", extension.ClientCorrelationID, PiiKind.None);
            eventData.SetProperty("connectionAttempt", extension.ConnectionAttempt, PiiKind.None);
            eventData.SetProperty("entryPointType", extension.EntryPointType, PiiKind.None);

            // Seconds until the signature expires, negative once it has passed. The "#.000" format
            // drops a zero integer part, e.g. 0.25 gives ".250" and 12.3456 gives "12.346".
            eventData.SetProperty("ttlSeconds", (extension.SignatureExpiryDate - DateTime.UtcNow).TotalSeconds.ToString("#.000"), PiiKind.None);

            // include debugging timing details if the connection took longer than 5s.
            if (extension.DebuggingTimingDetails != null && extension.ConnectionStopwatch.Elapsed >= TimeSpan.FromSeconds(5))
            {
                eventData.SetProperty("timingDetails", extension.DebuggingTimingDetails.ToString(), PiiKind.None);
            }

            AddClientHeader(eventData, extension);
            AddSourceIP(eventData, extension);

            eventData.SetProperty("UserInfo_TenantId", extension.UnverifiedTenantId, PiiKind.None);
            eventData.SetProperty("endpointID", extension.EndpointID, PiiKind.None);
            eventData.SetProperty("username", extension.Username, PiiKind.Identity);

            return eventData;
        }

        public EventProperties BuildDisconnectEvent(ISocket socket)
        {
            if (socket == null)
            {
                _logger.LogWarning("Socket is null in BuildDisconnectEvent");
                return null;
            }

            var extension = (SocketExtension)socket.Extension;

            if (extension == null)
            {
                _logger.LogWarning("Socket extension is null in BuildDisconnectEvent");
                return null;
            }

            // Captured once so that connectionIdleMs and ttlSeconds are computed against the same
            // instant.
            var theTime = DateTime.UtcNow;
            // Only these three socket reasons count as server-initiated; any other
            // DisconnectReason reports false.
            bool serverInitiated =
                socket.DisconnectReason == SocketDisconnectReason.BadConnection ||
                socket.DisconnectReason == SocketDisconnectReason.ServerInitiatedDisconnect ||
                socket.DisconnectReason == SocketDisconnectReason.ConnectionTimeout;

            // A server-side reason recorded on the extension takes precedence over the socket's
            // own DisconnectReason. None means that no server-side reason was recorded.
            string disconnectReasonStr = (extension.ServerInitiatedDisconnectReason == ServerInitiatedDisconnectReason.None) ? socket.DisconnectReason.ToInvariantString() : extension.ServerInitiatedDisconnectReason.ToInvariantString();

            //a separate flag to emphasize duplicate socket closure
            bool isDuplicateSocket = extension.ServerInitiatedDisconnectReason == ServerInitiatedDisconnectReason.Duplicate;

            var eventData = CreateEvent(EventNameDisconnected);

            eventData.SetProperty("connectionId", extension.ConnectionId, PiiKind.None);
            eventData.SetProperty("connectedClientId", extension.ConnectedClientID, PiiKind.None);
            eventData.SetProperty("apiVersion", extension.ServiceVersion, PiiKind.None);
            eventData.SetProperty("connectionType", socket.TransportType.ToInvariantString(), PiiKind.None);
            eventData.SetProperty("serverInitiated", serverInitiated.ToString(), PiiKind.None);
            eventData.SetProperty("disconnectReason", disconnectReasonStr, PiiKind.None);
            eventData.SetProperty("sessionLengthMs", RoundUpToInvariantString(extension.ConnectionStopwatch.Elapsed.TotalMilliseconds), PiiKind.None);
            // Idle time is measured from the later of the last data received and the connection
            // time. ConnectedTimestamp is divided by 1000 before it is compared with
            // LastDataReceiveTimestamp.
            eventData.SetProperty("connectionIdleMs", theTime.ToUnixTimestamp() - Math.Max(socket.LastDataReceiveTimestamp, extension.ConnectedTimestamp / 1000), PiiKind.None);
            eventData.SetProperty("duplicateSocket", isDuplicateSocket.ToString(), PiiKind.None);
            eventData.SetProperty("clientCorrelationID", extension.ClientCorrelationID, PiiKind.None);
            eventData.SetProperty("connectionAttempt", extension.ConnectionAttempt, PiiKind.None);

            eventData.SetProperty("UserInfo_TenantId", extension.UnverifiedTenantId, PiiKind.None);
            eventData.SetProperty("endpointID", extension.EndpointID, PiiKind.None);
            eventData.SetProperty("username", extension.Username, PiiKind.Identity);

            eventData.SetProperty("ttlSeconds", (extension.SignatureExpiryDate - theTime).TotalSeconds.ToString("#.000"), PiiKind.None);

            AddClientHeader(eventData, extension);
            AddSourceIP(eventData, extension);

            return eventData;
        }

        /// <summary>
        /// Shared by response events. It copies optional request details, the MS-CV header,
        /// connection data and response sizes into eventData. socket and details may be null, but
        /// response and its Headers are read directly, so both must be non-null.
        /// </summary>
        private static void FillResponseEvent(UpstreamResponse response, RequestDetails details, ISocket socket, EventProperties eventData)
        {
            // these properties are optional and only apply to calls which are compressed or batched. (/GET (P2P or SVC), /POST, /PUT)
            if (details?.Timing?.EventsPresent == true)
            {
                eventData.SetProperty("timingDetails", details.Timing.ToString(), PiiKind.None);
            }
            // Both sizes must be present for either one to be recorded.
            if (details?.Compression?.SizeBefore != null && details?.Compression?.SizeAfter != null)
            {
                eventData.SetProperty("requestSizeBeforeCompression", details.Compression.SizeBefore.ToString(), PiiKind.None);
                eventData.SetProperty("requestSizeAfterCompression", details.Compression.SizeAfter.ToString(), PiiKind.None);
            }
            if (details?.BatchSize != null)
            {
                eventData.SetProperty("batchSize", details.BatchSize.ToString(), PiiKind.None);
            }

            // MS_CV is set to null when the header is absent.
            eventData.SetProperty("MS_CV", response.Headers.TryGetValue("MS-CV", out var msCv) ? msCv : null, PiiKind.None);

            // With a null socket, connectionType is null.
            eventData.SetProperty("connectionType", socket?.TransportType.ToInvariantString(), PiiKind.None);

            var extension = socket?.Extension as SocketExtension;
            if (extension != null)
            {
                eventData.SetProperty("connectedClientId", extension.ConnectedClientID, PiiKind.None);
                eventData.SetProperty("clientCorrelationID", extension.ClientCorrelationID, PiiKind.None);
                eventData.SetProperty("connectionAttempt", extension.ConnectionAttempt, PiiKind.None);
                eventData.SetProperty("username", extension.Username, PiiKind.Identity);
            }
            
            eventData.SetProperty("resultCode", response.Status.ToString(), PiiKind.None);
            eventData.SetProperty("generatedBy", response.GeneratedBy.ToInvariantString(), PiiKind.None);

            // A Trouter-CD header that is missing or not a whole number leaves clientDuration at
            // "0". For example, "42" yields "42", while "4.2" fails TryParse and yields "0".
            long cdInteger = 0;
            if (response.Headers.TryGetValue("Trouter-CD", out var cd))
            {
                long.TryParse(cd, out cdInteger);
            }
            eventData.SetProperty("clientDuration", $"{cdInteger}", PiiKind.None);

            eventData.SetProperty("responseBodySize", ((response.Body?.Length) ?? 0).ToString(), PiiKind.None);
            // Header size is the sum of key and value character counts, e.g. MS-CV with value
            // "abc" counts 5 + 3 = 8. A null key or value counts as 0.
            long headersSize = 0;
            foreach (var header in response.Headers)
            {
                headersSize += header.Key?.Length ?? 0;
                headersSize += header.Value?.Length ?? 0;
            }
            eventData.SetProperty("responseHeadersSize", headersSize.ToString(), PiiKind.None);

            // Both helpers accept a null extension and then add nothing.
            AddClientHeader(eventData, extension);
            AddSourceIP(eventData, extension);
        }

        public EventProperties BuildUnexpectedResponseEvent(UpstreamResponse response, ISocket socket, RequestDetails details, UnexpectedResponseType responseType)
        {
            // response is required because FillResponseEvent reads its Headers and Status; socket
            // and details may be null.
            Throws.IfNull(response, nameof(response));

            var eventData = CreateEvent(EventNameUnexpectedResponse);

            FillResponseEvent(response, details, socket, eventData);

            var extension = socket?.Extension as SocketExtension;

            // The connection id is known only when the socket carries a SocketExtension.
            if (extension != null)
            {
                eventData.SetProperty("connectionId", extension.ConnectionId, PiiKind.None);
                eventData.SetProperty("username", extension.Username, PiiKind.Identity);
            }

            eventData.SetProperty("responseType", responseType.ToInvariantString(), PiiKind.None);

            return eventData;
        }

        /// <summary>
        /// Adds nothing when there is no extension, e.g. for response events without a socket.
        /// </summary>
        private static void AddSourceIP(EventProperties eventData, SocketExtension ext)
        {
            // Optional event properties which may not exist.
            if (ext != null)
            {
                AddSourceIP(eventData, ext.IPAddress, ext.IsIpv6);
            }
        }


        private static void AddSourceIP(EventProperties eventData, string sourceIP, bool isIpV6)
        {
            // Both clientIp and ipv6 are omitted when the address is null or empty. The PiiKind
            // follows isIpV6, so the address is tagged as IPv4 or IPv6.
            if (!string.IsNullOrEmpty(sourceIP))
            {
                eventData.SetProperty("clientIp", sourceIP, isIpV6 ? PiiKind.IPv6Address : PiiKind.IPv4Address);
                eventData.SetProperty("ipv6", isIpV6.ToString() ?? "unknown", PiiKind.None);
            }
        }

        /// <summary>
        /// Adds the client header fields and userAgent; with a null extension, neither is added.
        /// </summary>
        private static void AddClientHeader(EventProperties eventData, SocketExtension ext)
        {
            // Optional event properties which may not exist.
            if (ext == null)
            {
                return;
            }

            AddClientHeader(eventData, ext.ClientHeader);
            eventData.SetProperty("userAgent", ext.ShortUserAgent, PiiKind.None);
        }

        /// <summary>
        /// Each named field is added only when it is non-null, while trouterClientHeader holds the
        /// whole header as JSON whenever a header exists. UserApplication feeds both clientAgent
        /// and application.
        /// </summary>
        private static void AddClientHeader(EventProperties eventData, TrouterClientHeader clientHeader)
        {
            // Optional event properties which may not exist.
            if (clientHeader != null)
            {
                if (clientHeader.UserApplication != null)
                {
                    eventData.SetProperty("clientAgent", clientHeader.UserApplication, PiiKind.None);
                }
                if (clientHeader.Network != null)
                {
                    eventData.SetProperty("clientNetwork", clientHeader.Network, PiiKind.None);
                }
                if (clientHeader.Version != null)
                {
                    eventData.SetProperty("clientVersion", clientHeader.Version, PiiKind.None);
                }
                if (clientHeader.ClientVersion != null)
                {
                    eventData.SetProperty("trouterLibraryVersion", clientHeader.ClientVersion, PiiKind.None);
                }
                if (clientHeader.UserApplication != null)
                {
                    eventData.SetProperty("application", clientHeader.UserApplication, PiiKind.None);
                }
                eventData.SetProperty("trouterClientHeader", clientHeader.ToJsonString(), PiiKind.None);
            }
        }

        /// <summary>
        /// Used where no socket exists, so every value comes from the arguments. ipAddress and
        /// clientHeader go through the optional helpers and may be null or empty.
        /// </summary>
        public EventProperties BuildFailedConnectionAttemptEvent(string clientCorrelationIDHeader, string connectionAttemptHeader, string ccid, string apiVersion, string ipAddress, bool isIpV6, string failedConnectReason, HttpStatusCode resultCodeSentToClient, string failedConnectReasonInfo, string detail, TrouterClientHeader clientHeader, string tenantId, string username, string epid)
        {
            var eventData = CreateEvent(EventNameFailedConnectionAttempt);

            // Event specific attributes
            eventData.SetProperty("clientCorrelationID", clientCorrelationIDHeader, PiiKind.None);
            eventData.SetProperty("connectionAttempt", connectionAttemptHeader, PiiKind.None); // event expects this to be an int, but client can put anything in there == string.
            eventData.SetProperty("ccid", ccid, PiiKind.None);
            eventData.SetProperty("apiVersion", apiVersion, PiiKind.None);
            eventData.SetProperty("reason", failedConnectReason, PiiKind.None);
            // Records the numeric HTTP code, e.g. HttpStatusCode.Unauthorized becomes "401".
            eventData.SetProperty("resultCode", ((int)resultCodeSentToClient).ToString(), PiiKind.None);
            eventData.SetProperty("info", failedConnectReasonInfo, PiiKind.None);
            eventData.SetProperty("detail", detail, PiiKind.None);  // Where on the server did the connection actually fail?
            eventData.SetProperty("UserInfo_TenantId", tenantId, PiiKind.None);
            eventData.SetProperty("username", username, PiiKind.Identity);
            eventData.SetProperty("endpointID", epid, PiiKind.None);

            // Optional event properties which may not exist.
            AddSourceIP(eventData, ipAddress, isIpV6);
            AddClientHeader(eventData, clientHeader);

            return eventData;
        }

        /// <summary>
        /// reason and url are recorded exactly as passed.
        /// </summary>
        public EventProperties BuildLargeRequestProtectorEvent(string reason, string url)
        {
            var eventData = CreateEvent(EventNameLargeRequestProtector);
            
            eventData.SetProperty("reason", reason, PiiKind.None);
            eventData.SetProperty("url", url, PiiKind.None);
            
            return eventData;
        }

        //client action record for policy controller calls
        public EventProperties BuildClientActionEvent(string action, long operationTimeMs, HttpStatusCode resultCode, string resultDetail, string skypename, string ccid, string tenantId)
        {
            // Each action becomes its own event name, e.g. "block" gives
            // "elrivio_trouter_policy_controller_block".
            var eventData = CreateEvent(EventNameTpcPrefix + action);

            //event props
            eventData.SetProperty("opDurationMs", operationTimeMs.ToString(CultureInfo.InvariantCulture), PiiKind.None);
            eventData.SetProperty("resultCode", ((int)resultCode).ToString(), PiiKind.None);
            eventData.SetProperty("resultDetail", resultDetail, PiiKind.None);
            // username is set only for a non-null skypename, while ccid and tenantId are always
            // set.
            if (skypename != null)
            {
                eventData.SetProperty("username", skypename, PiiKind.Identity);
            }
            eventData.SetProperty("ccid", ccid, PiiKind.None);
            eventData.SetProperty("UserInfo_TenantId", tenantId, PiiKind.None);

            return eventData;
        }

        /// <summary>
        /// Rounds up instead of truncating, e.g. 9.01 becomes "10". It is
        /// formatted with the invariant culture, so no culture-specific separators appear.
        /// </summary>
        private static string RoundUpToInvariantString(double value)
        {
            // Math.Ceiling moves negative values toward zero, e.g. -1.5 becomes "-1".
            return Math.Ceiling(value).ToString(CultureInfo.InvariantCulture);
        }
    }
}
