/*
 * Contract for building the EventProperties of each telemetry event kind. Every method takes the
 * same parameters as the matching IBigDataClient send method, except that the builder has no
 * separate connect and disconnect naming.
 */
using System.Net;
using TrouterLibrary.Trouter.Model;

using Microsoft.Applications.Events;
using Common.Tracking;
using SocketIO.Sockets;
using Common.DataStructures;

namespace TrouterLibrary.Trouter.BigData
{
    public interface IEventBuilder
    {
        EventProperties BuildConnectedEvent(ISocket socket);
        EventProperties BuildDisconnectEvent(ISocket socket);
        EventProperties BuildUnexpectedResponseEvent(UpstreamResponse response, ISocket socket, RequestDetails details, UnexpectedResponseType responseType);
        /// <summary>
        /// Builds the failed-handshake event from the same argument list, in the same order, as
        /// IBigDataClient.SendFailedHandshakeAttemptEvent.
        /// </summary>
        EventProperties BuildFailedConnectionAttemptEvent(string clientCorrelationIDHeader, string connectionAttemptHeader, string ccid, string apiVersion, string ipAddress,
            bool isIpV6, string failedConnectReason, HttpStatusCode resultCodeSentToClient, string failedConnectReasonInfo, string detail, TrouterClientHeader clientHeader,
            string tenantId, string username, string epid);
        EventProperties BuildLargeRequestProtectorEvent(string reason, string url);
        EventProperties BuildClientActionEvent(string action, long operationTimeMs, HttpStatusCode resultCode, string resultDetail, string skypename, string ccid, string tenantId);
    }
}
