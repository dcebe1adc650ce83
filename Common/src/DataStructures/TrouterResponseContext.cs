using System;

namespace Common.DataStructures
{
    /// <summary>
    /// Response details for one routed request, with where the response came from and how long the
    /// outgoing leg took.
    /// </summary>
    public sealed class TrouterResponseContext : TrouterResponse
    {
        public TrouterResponseContext(int requestId)
        {
            RequestId = requestId;
        }

        public TrouterResponseContext(int requestId, string generatedBy, int statusCode)
        {
            RequestId = requestId;
            // A response set at construction is treated as local: neither received from the
            // network nor from the client.
            SetResponse(generatedBy, statusCode, false, false);
        }

        public TrouterResponseContext(TrouterResponse response)
        {
            // Only copies the base response fields; RequestId, routing flags and OutgoingDuration
            // keep their defaults.
            ShallowCopyFrom(response);
        }

        public TimeSpan OutgoingDuration { get; set; }

        /// <summary>
        ///     Whether the response was received from the network (from the backend)
        /// </summary>
        public bool IsReceivedFromNetwork { get; set; }

        /// <summary>
        ///     Whether the response has come from MessageStore instead of TGC
        /// </summary>
        public bool IsViaMessageStore { get; set; }

        public InstanceUri TargetInstanceUri { get; set; }

        public void SetResponse(string generatedBy, int statusCode, bool fromNetwork, bool fromClient)
        {
            IsReceivedFromNetwork = fromNetwork;
            IsFromClient = fromClient;
            GeneratedBy = generatedBy;
            StatusCode = statusCode;
        }
    }
}
