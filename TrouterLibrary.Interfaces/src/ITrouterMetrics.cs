/*
 * Node telemetry sink with one method per event. It covers wrong-node connects, client-to-client
 * requests, message-store operations and their dropped indicators, connection and disconnect
 * events, forwarded requests, CAE rejections, Redis cache use, socket lookups, transport
 * takeovers, user activity and mapping calls. Durations are mostly passed as millisecond longs,
 * while connection lifetime and forwarding latency come as TimeSpans.
 */
using System;
using System.Net;

namespace TrouterLibrary.Interfaces
{
    public interface ITrouterMetrics
    {
        void ConnectWrongNodeMetric();
        void SendLargeRequestProtectorMetric(string closeConnectionReason);
        void SendInvalidRequestMetric(string reason);
        void SendClient2ClientRequestMetric(long totalMilliseconds, string generatedBy, int statusCode, bool isReceivedFromNetwork);
        void GetUsernameByConnectionIdMetric(string type, long durationInMs, string result);
        /// <summary>
        /// Message-store metrics take a duration and a result string, with a flow tag added on the
        /// dropped-indicator, status and query counts.
        /// </summary>
        void SendMessageStoreDeleteMetric(long durationInMs, string result);
        void SendMessageStoreDeleteDroppedIndicatorMetric(long durationInMs, string result, string flowTag);
        void SendMessageStoreStoreDroppedIndicatorMetric(long durationInMs, string result, string flowTag);
        void SendMessageStoreQueryMetric(long durationInMs, string result);
        void SendMessageStoreGetDroppedIndicatorsMetric(long durationInMs, string result);
        void SendMessageStoreReceivedStatusesMetric(long count, string flowTag, string status);
        void SendMessageStoreQueriedMessagesOnMsgStoreProcessMetric(long count, string flowTag, string iteration, string status);
        void SendMessageStoreResponseViaMessageStoreMetric(string flowTag);
        /// <summary>
        /// ipv6 is a nullable bool, so a third, unset state can be reported besides true and false.
        /// </summary>
        void SendConcurrentConnectionEvent(string trouterClientPlatform, string svcVersion, bool? ipv6, string entryPointType);
        void SendDisconnectEvent(TimeSpan connectionLifetime, string reason, string trouterClientPlatform, string svcVersion, TransportType connectionType, string entryPointType);
        
        /// <summary>
        /// Takes the library's enums rather than strings; ResponseGeneratedBy, TransportType and
        /// TrouterRequestSource each have a ToInvariantString extension for turning them into
        /// names.
        /// </summary>
        void SendForwardEvent(TimeSpan forwardingLatency, int statusCode, ResponseGeneratedBy responder,
            string trouterClientPlatform, string svcVersion, TransportType connectionType, string entryPointType,
            bool isWrongNode,
            TrouterRequestSource requestSource);
        void SendInvalidResponseIgnoredMetric(string reason);
        void SendClientActionResultMetric(string result, string actionType);

        void SendCaeMiddlewareRejectionMetric(string reason, bool caeInSignature, string trouterClientPlatform);

        void SendTpcRedisCacheMetric(long durationInMs, string actionType, string resultCode);
        void SendSocketIOLookupTally(string socketState, long count);
        void SendSocketIoScanDuration(long scanMilliseconds);
        void SendTransportTakeoverMetric(string status, string oldTransport, string newTransport, string application);

        void SendUserActivityEvent(string eventType, string eventSource, string state, bool isActualChange,
            string serviceVersion);
        void SendUserActivityCnsMetric(long totalMilliseconds, string status);
        void SendUserActivityForwarderMetric(long totalMilliseconds, string status);
        void SendProductContextResolverMetric(string skypeIdNamespace, string platformId, string productContext);
        void MappingOperationMetric(string type, long durationInMs, string result);
        /// <summary>
        /// Takes a millisecond duration plus a type, unlike the forwarder's method of the same
        /// name, which takes result and type strings.
        /// </summary>
        void SendUnexpectedResponseMetric(long durationInMs, string type);
    }
}
