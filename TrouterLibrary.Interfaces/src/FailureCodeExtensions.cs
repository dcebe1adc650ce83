/*
 * Turns a signature-validation failure code into its name string, avoiding Enum.ToString for the
 * common codes. A code whose number falls inside the lookup array gets the array entry by
 * position. Any other value is formatted once with ToString and kept in a shared concurrent
 * dictionary, which stops taking new entries after about 256.
 */
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Interfaces
{
    public static class FailureCodeExtensions
    {
        #pragma warning disable
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        
        public static string ToInvariantString(this global::TrouterLibrary.Interfaces.ISignatureValidationResult.FailureCode value)
        {
            // The uint cast makes a negative value very large, so it fails the bounds check below
            // and goes to the ToString path.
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

            result = value.ToString();
            // The count check and the increment are separate steps, so concurrent callers may
            // store a few more than 256; later values are still returned, only not stored.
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
        /// <summary>
        /// Names by position must match the enum's first six members: Expired is 3 and maps to the
        /// fourth entry, while UnknownIssuer (8) falls past the end and takes the ToString path.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = new[]{
            "MissingFields"
            , "NoPermission"
            , "InvalidExpiration"
            , "Expired"
            , "UnknownSigner"
            , "InvalidSignature"
        };

        #pragma warning restore
    }
}
