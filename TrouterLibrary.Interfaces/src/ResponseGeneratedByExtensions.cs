/*
 * Turns a ResponseGeneratedBy value into its name. Values 0 through 6 come straight from the
 * lookup array by position. Any other value, including Trouter (7) through ClientIntended (12), is
 * formatted once with ToString and stored in a shared concurrent dictionary that stops taking new
 * entries after about 256.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Interfaces
{
    public static class ResponseGeneratedByExtensions
    {
        #pragma warning disable
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        
        public static string ToInvariantString(this global::TrouterLibrary.Interfaces.ResponseGeneratedBy value)
        {
            // Casting to uint turns negative values into large ones, so they miss the array and
            // reach the ToString path.
            uint index = (uint)value;
            if (index < (uint)__ToInvariantString_LookupArray.Length)
            {
                return __ToInvariantString_LookupArray[(int)index];
            }

            // The dictionary is created on the first use of the fallback path.
            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new global::System.Collections.Concurrent.ConcurrentDictionary<int, string>();
            }

            if (__ToInvariantString_CacheDictionary.TryGetValue((int)index, out string result))
            {
                return result;
            }

            result = value.ToString();
            // Once the count reaches 256, values are still formatted and returned but no longer
            // stored.
            if (__ToInvariantString_ApproximateCacheCount < 256)
            {
                _ = global::System.Threading.Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                __ToInvariantString_CacheDictionary[(int)index] = result;
            }

            return result;
        }



        private static volatile int __ToInvariantString_ApproximateCacheCount;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static global::System.Collections.Concurrent.ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = new[]{
            "Unknown"
            , "Server"
            , "Client"
            , "ClientAfterTimeout"
            , "ClientLib"
            , "ClientLibAfterTimeout"
            , "Forwarder"
        };

        #pragma warning restore
    }
}
