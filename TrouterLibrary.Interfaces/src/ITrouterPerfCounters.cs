/*
 * Node performance counters that inherit the common and SocketIO counters. They add allocation,
 * health, reconnect, forwarding, handshake, ping, socket, pipeline and not-found events.
 */
using System;

namespace TrouterLibrary.Interfaces
{
    public interface ITrouterPerfCounters : ICommonPerfCounters, ISocketIOPerfCounters
    {
        void AllocationRedirect();
        void AllocationRejected();
        void AllocationRequest();
        void AllocationThrottled();

        void HealthRequest();

        void ReconnectToGlobal();
        void ReconnectToHost();
        void ReconnectToSelf();

        void ForwardingRequestFailed();
        void ForwardingRequestStarted();
        void ForwardingRequestSuccessful(TimeSpan duration);
        void ForwardingRequestThrottled();
        void ForwardingRequestTimeout();
        void ForwardingResponse();

        /// <summary>
        /// Handshake counters split by whether the request was signed; only accepted and denied
        /// carry a duration.
        /// </summary>
        void HandshakeRequestAccepted(bool signed, TimeSpan duration);
        void HandshakeRequestDenied(bool signed, TimeSpan duration);
        void HandshakeRequestRedirected(bool signed);
        void HandshakeRequestStarted(bool signed);
        void HandshakeRequestThrottled(bool signed);

        void PingRequest();
        
        /// <summary>
        /// isWrongNode matches the flag passed to ITrouterMetrics.SendForwardEvent, and transport
        /// uses the TransportType enum, where WebsocketHttps equals WebSocket.
        /// </summary>
        void SocketConnected(TransportType transport, string version, TimeSpan connectDuration, bool isWrongNode);
        void SocketDisconnected(TransportType transport, string reason, string version, bool isWrongNode);

        void OwinPipelineEnd(TimeSpan timeToComplete);
        void OwinPipelineStart();

        void RequestNotFound();
        void WebSocketDisconnectDeadlocked();
    }
}
