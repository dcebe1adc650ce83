/*
 * HTTP header names shared across the service, kept as constants so that every reader and writer
 * spells them the same way. A few entries have a long form and a short form.
 */
namespace Common.Model
{
    public static class CommonHeaders
    {
        /// <summary>
        /// The CF_ prefix covers the chain id, the message id and, below, the MS-CV correlation
        /// vector.
        /// </summary>
        public const string CF_ACTIVITY_ID = "X-Microsoft-Cyvotra-Chain-ID";
        public const string CF_MESSAGE_ID = "X-Microsoft-Cyvotra-Message-ID";

        public const string TROUTER_LATENCY = "Trouter-Latency";
        public const string TROUTER_RESPONDER = "Trouter-Responder";
        /// <summary>
        /// Client and Client-Version have no prefix, unlike most names here.
        /// </summary>
        public const string CLIENT = "Client";
        public const string CLIENT_VERSION = "Client-Version";
        public const string TROUTER_FORWARDED_FOR = "Trouter-Forwarded-For";

        /// <summary>
        /// These are lowercase. HTTP matches header names without regard to case, but a dictionary
        /// keyed by these strings may not. TROUTER_REQUEST and TROUTER_CLIENT each have an _ABBREV
        /// partner.
        /// </summary>
        public const string TROUTER_REQUEST = "trouter-request";
        public const string TROUTER_REQUEST_ABBREV = "tr";
        public const string TROUTER_CLIENT = "trouter-client";
        public const string TROUTER_CLIENT_ABBREV = "tc";
        public const string TROUTER_TIMEOUT = "Trouter-Timeout";
        public const string TROUTER_USER_AGENT = "Trouter-User-Agent";
        public const string TROUTER_CD = "Trouter-CD";
        public const string TROUTER_CCID = "Trouter-CCID";
        public const string TROUTER_ROUNDTRIP = "Trouter-Roundtrip";
        /// <summary>
        /// Written in camel case rather than in header style.
        /// </summary>
        public const string GENERATED_BY_CLIENT_LIB = "generatedByClientLib";
        public const string TROUTER_CLIENT_CORRELATION_ID = "X-ClientCorrelationId";
        public const string TROUTER_CLIENT_CONNECTION_ATTEMPTS = "X-ConnectionAttempts";
        public const string TROUTER_REQUEST_ENCODED = "X-Microsoft-Cyvotra-Content-Encoding";
        /// <summary>
        /// The standard Authorization header; the next constant names a separate header for a
        /// token.
        /// </summary>
        public const string AUTHORIZATION = "Authorization";
        public const string AUTHORIZATION_SKYPETOKEN = "X-Skypetoken";
        public const string X_TROUTER_NODE = "X-Trouter-Node";
        public const string X_TROUTER_ERROR_REASON = "X-Trouter-Error-Reason";
        public const string APPLICATION = "X-Trouter-ClientApplication";
        public const string LIBVERSION = "X-Trouter-LibVersion";
        public const string X_TROUTER_DELIVERY_CONTROL = "X-Trouter-Delivery-Control";
        /// <summary>
        /// MS-CV names a correlation vector header.
        /// </summary>
        public const string CF_CORRELATION_VECTOR = "MS-CV";
        public const string IC3_PRODUCT_CONTEXT = "MS-IC3-Product";
        public const string ON_BEHALF_OF = "On-Behalf-Of";

        public const string X_MS_ENVIRONMENT = "X-MS-Environment";

        /// <summary>
        /// The standard HTTP header, whose value is either a number of seconds or an HTTP date.
        /// </summary>
        public const string RETRY_AFTER = "Retry-After";

        public const string X_MS_USER_LOCATION_HINT = "X-MS-User-Location-Hint";

        public const string X_TENANT_ID = "X-TenantId";

        /// <summary>
        /// The standard cookie headers: Set-Cookie is sent on responses and Cookie on requests.
        /// </summary>
        public const string SET_COOKIE = "Set-Cookie";
        public const string COOKIE = "Cookie";
        /// <summary>
        /// The client's handshake key from a WebSocket upgrade request.
        /// </summary>
        public const string SecWebSocketKey = "Sec-WebSocket-Key";
    }
}
