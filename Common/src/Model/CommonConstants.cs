using System.Collections.Generic;
using Microsoft.R9.Extensions.Collections.Frozen;

namespace Common.Model
{
    /// <summary>
    /// Common constants.
    /// </summary>
    public static class CommonConstants
    {
        /// <summary>
        /// StopWatch that measures the time since the request was received.
        /// </summary>
        public const string REQUEST_RECEIVED_STOPWATCH = "__RequestReceivedStopWatch__";

        /// <summary>
        /// GUID assigned to a request when it is received.
        /// </summary>
        public const string REQUEST_RECEIVED_ID = "__RequestId__";
        
        /// <summary>
        /// Unique Delivery ID assigned to a delivery correspondence when it is being forwarded.
        /// </summary>
        public const string REQUEST_DELIVERY_ID = "__RequestDeliveryId__";

        /// <summary>
        /// X-headers map.
        /// </summary>
        public static FrozenOrdinalStringDictionary<string> CorrelationHeaders = new Dictionary<string, string>()
        {
            // mapping between client header name and env name
            { "X-Microsoft-Skype-Chain-ID", "X_Microsoft_Skype_Chain_ID" },
            { "X-Microsoft-Skype-Message-ID", "X_Microsoft_Skype_Message_ID" }, { "MS-CV", "MS_CV" }
        }.ToFrozenDictionary();
    }
}
