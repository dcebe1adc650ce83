namespace TrouterLibrary.Trouter.Model
{
    public static class ServerInitiatedDisconnectReasonExtensions
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static System.Collections.Concurrent.ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;

        private static volatile int __ToInvariantString_ApproximateCacheCount;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        public static string ToInvariantString(this ServerInitiatedDisconnectReason value)
        {
            var key = (uint) value;

            if (key < (uint) __ToInvariantString_LookupArray.Length)
            {
                return __ToInvariantString_LookupArray[key];
            }

            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
            }

            if (__ToInvariantString_CacheDictionary.TryGetValue((int)key, out var result))
            {
                return result;
            }

            result = value.ToString();

            if (__ToInvariantString_ApproximateCacheCount < 256)
            {
                System.Threading.Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                __ToInvariantString_CacheDictionary[(int)key] = result;
            }

            return result;
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = {
            "None", // 0
            "Duplicate", // 1
            "Expired", // 2
            "ShutDown", // 3
            "VMPause", // 4
            "AdminRequest", // 5
            "AuthRevoked", // 6
        };
    }
}
