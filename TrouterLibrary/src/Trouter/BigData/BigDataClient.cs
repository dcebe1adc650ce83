/*
 * Turns connection, disconnection, handshake-failure, client-action, large-request and
 * unexpected-response occurrences into telemetry events. Each public method passes its arguments
 * to one BigDataEventBuilder call and hands the built event straight to the ITelemetrySender. The
 * builder is created once per client and shared by every send, so all events from this client use
 * the same logger factory and environment information. Nothing is buffered, filtered or validated
 * here.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Common.Config;
using Common.Tracking;
using Microsoft.Extensions.Logging;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.BigData
{
    [ExcludeFromCodeCoverage]
    internal sealed class BigDataClient : IBigDataClient
    {
        /// <summary>
        /// Created in the constructor rather than injected, so its settings come only from the
        /// logger factory and environment info passed to this client.
        /// </summary>
        private readonly BigDataEventBuilder _dataEventBuilder;
        private readonly ITelemetrySender _telemetrySender;

        public BigDataClient(
            ITelemetrySender telemetrySender,
            ILoggerFactory loggerFactory,
            IEnvironmentInfo environmentInfo)
        {
            _dataEventBuilder = new BigDataEventBuilder(loggerFactory, environmentInfo);
            _telemetrySender = telemetrySender;
        }

        /// <summary>
        /// Action name, timing, status code and identifiers are forwarded exactly as given; no
        /// conversion or checking happens before the builder sees them.
        /// </summary>
        public void SendClientActionEvent(string action, long operationTimeMs, HttpStatusCode resultCode, string resultDetail, string skypename, string ccid, string tenantId)
        {
            _telemetrySender.SendEvent(_dataEventBuilder.BuildClientActionEvent(action, operationTimeMs, resultCode, resultDetail, skypename, ccid, tenantId));
        }

        public void SendConnectEvent(ISocket socket)
        {
            _telemetrySender.SendEvent(_dataEventBuilder.BuildConnectedEvent(socket));
        }

        public void SendDisconnectEvent(ISocket socket)
        {
            _telemetrySender.SendEvent(_dataEventBuilder.BuildDisconnectEvent(socket));
        }

        public void SendFailedHandshakeAttemptEvent(
                    string clientCorrelationIDHeader,
                    string connectionAttemptHeader,
                    string ccid,
                    string apiVersion,
                    string ipAddress,
                    bool isIpV6,
                    string failedConnectReason,
                    HttpStatusCode resultCodeSentToClient,
                    string failedConnectReasonInfo,
                    string detail,
                    TrouterClientHeader clientHeader,
                    string tenantId,
                    string username,
                    string epid)
        {
            // The arguments go to the builder in the same order they arrive, and many are strings,
            // so swapping two of them here would still compile but would put values under the
            // wrong event fields.
            var eventProperties = _dataEventBuilder.BuildFailedConnectionAttemptEvent(
                clientCorrelationIDHeader,
                connectionAttemptHeader,
                ccid,
                apiVersion,
                ipAddress,
                isIpV6,
                failedConnectReason,
                resultCodeSentToClient,
                failedConnectReasonInfo,
                detail, 
                clientHeader,
                tenantId,
                username,
                epid);

            _telemetrySender.SendEvent(eventProperties);
        }

        public void SendLargeRequestProtectorEvent(string reason, string url)
        {
            _telemetrySender.SendEvent(_dataEventBuilder.BuildLargeRequestProtectorEvent(reason, url));
        }

        public void SendUnexpectedResponseEvent(UpstreamResponse response, ISocket socket, RequestDetails details, Common.DataStructures.UnexpectedResponseType responseType)
        {
            _telemetrySender.SendEvent(_dataEventBuilder.BuildUnexpectedResponseEvent(response, socket, details, responseType));
        }
    }
}
