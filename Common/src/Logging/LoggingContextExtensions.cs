using Microsoft.R9.Extensions.CodeAnnotations;

namespace Common.Logging
{
    [EnrichmentPropertyNames]
    public static partial class LoggingContextExtensions
    {
        /// <summary>
        /// These key names appear in every enriched log event. Changing one changes the field name
        /// that log queries depend on.
        /// </summary>
        private const string ConnectionIdKey = "connectionId";
        private const string CorrelationVectorKey = "correlationVector";
        private const string DeliveryIdKey = "deliveryId";
        private const string EndpointIdKey = "endpointId";

        /// <summary>
        /// Sets websocket connection id to the context.
        /// </summary>
        /// <param name="ctx"><see cref="LoggingContext"/> instance</param>
        /// <param name="connectionId">Connection id to add</param>
        public static LoggingContext SetConnectionId(this LoggingContext ctx, string connectionId)
        => ctx.Add(ConnectionIdKey, connectionId);

        /// <summary>
        /// Sets CV for correlation request to the log context.
        /// </summary>
        /// <param name="cv">CV value to add</param>
        /// <param name="ctx"><see cref="LoggingContext"/> instance</param>
        public static LoggingContext SetCorrelationVector(this LoggingContext ctx, string cv)
            => ctx.Add(CorrelationVectorKey, cv);

        /// <summary>
        /// Sets Delivery ID for delivery request to the log context.
        /// </summary>
        /// <param name="deliveryId">Delivery ID value to add</param>
        /// <param name="ctx"><see cref="LoggingContext"/> instance</param>
        public static LoggingContext SetDeliveryId(this LoggingContext ctx, string deliveryId)
            => ctx.Add(DeliveryIdKey, deliveryId);

        /// <summary>
        /// Sets MSRTC epid to the log context.
        /// </summary>
        /// <param name="epid">MSRTC Epid value to add</param>
        /// <param name="ctx"><see cref="LoggingContext"/> instance</param>
        public static LoggingContext SetEndpointId(this LoggingContext ctx, string epid)
            => ctx.Add(EndpointIdKey, epid);
    }
}
