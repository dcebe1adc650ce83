/*
 * Turns a TransportType into its name. Values 0 to 2 come from the lookup array by position.
 * Anything else is formatted once with ToString and cached in a shared concurrent dictionary
 * capped near 256 entries.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Interfaces
{
    public static class TransportTypeCodeGenerated
    {
        #pragma warning disable
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        
        public static string ToInvariantString(this global::TrouterLibrary.Interfaces.TransportType value)
        {
            // WebsocketHttps has the same number as WebSocket, so it yields "WebSocket"; a
            // negative value becomes a large uint and skips the array.
            uint index = (uint)value;
            if (index < (uint)__ToInvariantString_LookupArray.Length)
            {
                return __ToInvariantString_LookupArray[(int)index];
            }

            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new global::System.Collections.Concurrent.ConcurrentDictionary<int, string>();
            }

            if (__ToInvariantString_CacheDictionary.TryGetValue((int)index, out string result))
            {
                return result;
            }

            // For example, (TransportType)5 has no member name, so ToString gives "5", which is
            // then cached.
            result = value.ToString();
            if (__ToInvariantString_ApproximateCacheCount < 256)
            {
                _ = global::System.Threading.Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                __ToInvariantString_CacheDictionary[(int)index] = result;
            }

            return result;
        }



        /// <summary>
        /// Read before each store and bumped with it; the two steps are not atomic together, so the
        /// cap is approximate.
        /// </summary>
        private static volatile int __ToInvariantString_ApproximateCacheCount;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static global::System.Collections.Concurrent.ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = new[]{
            "Unknown"
            , "WebSocket"
            , "XhrPolling"
        };

        #pragma warning restore
    }
}
