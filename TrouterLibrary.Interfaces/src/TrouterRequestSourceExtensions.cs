/*
 * Turns a TrouterRequestSource into its name. Forwarder and MessageStore are returned from a
 * switch. Every other value, such as TrouterClient or DirectForwarderRequest, is formatted with
 * ToString and kept in a shared concurrent dictionary that stops taking entries after about 256.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Interfaces
{
    public static class TrouterRequestSourceExtensions
    {
        #pragma warning disable
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        
        public static string ToInvariantString(this global::TrouterLibrary.Interfaces.TrouterRequestSource value)
        {
            uint index = (uint)value;
            // Only 0 and 1 are listed, so DirectForwarderRequest (3) falls through, and after its
            // first formatting the dictionary returns "DirectForwarderRequest".
            switch (index)
            {
                case 0: return "Forwarder";
                case 1: return "MessageStore";
            }

            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new global::System.Collections.Concurrent.ConcurrentDictionary<int, string>();
            }

            if (__ToInvariantString_CacheDictionary.TryGetValue((int)index, out string result))
            {
                return result;
            }

            result = value.ToString();
            // The check and the increment are separate steps, so the cap is approximate.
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

        #pragma warning restore
    }
}
