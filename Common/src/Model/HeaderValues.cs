/*
 * The delivery mode values sync, async and try-sync, and parameter names for the TTLs, flow and
 * priority.
 */
namespace Common.Model
{
    public static class HeaderValues
    {
        public const string DELIVERY_MODE_SYNC = "sync";
        public const string DELIVERY_MODE_ASYNC = "async";
        public const string DELIVERY_MODE_TRY_SYNC = "try-sync";
        public const string PARAMETER_TRY_SYNC_TTL = "try-sync-ttl";
        public const string PARAMETER_TTL = "ttl";
        public const string PARAMETER_FLOW = "flow";
        /// <summary>
        /// The priority parameter name is shortened to prio.
        /// </summary>
        public const string PARAMETER_PRIORITY = "prio";
    }
}
