/*
 * Contract for sending telemetry events: client actions with timing and result code, socket
 * connects and disconnects, failed handshakes with their headers and reasons, large-request
 * protection triggers, and unexpected upstream responses.
 */
using System.Net;
using TrouterLibrary.Trouter.Model;
using Common.Tracking;
using SocketIO.Sockets;
using Common.DataStructures;

namespace TrouterLibrary.Trouter.BigData
{
    public interface IBigDataClient
    {
        void SendClientActionEvent(string action, long operationTimeMs, HttpStatusCode resultCode, string resultDetail, string skypename, string ccid, string tenantId);
        void SendConnectEvent(ISocket socket);
        void SendDisconnectEvent(ISocket socket);
        /// <summary>
        /// Takes every handshake detail as a separate argument, including the HTTP status returned
        /// to the client and whether the address is IPv6.
        /// </summary>
        void SendFailedHandshakeAttemptEvent(string clientCorrelationIDHeader, string connectionAttemptHeader, string ccid, string apiVersion, string ipAddress, bool isIpV6, string failedConnectReason,
            HttpStatusCode resultCodeSentToClient, string failedConnectReasonInfo, string detail, TrouterClientHeader clientHeader, string tenantId, string username, string epid);
        void SendLargeRequestProtectorEvent(string reason, string url);
        void SendUnexpectedResponseEvent(UpstreamResponse response, ISocket socket, RequestDetails details, UnexpectedResponseType responseType);
    }
}
