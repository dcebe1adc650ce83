using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Common.Tasks;

namespace Common.Tasks
{
    public static class TimeoutableAsyncCallResultExtensions
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = new string[] { "Ok", "TimedOut", "Failed" };

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static System.Collections.Concurrent.ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary = null;

        private static volatile int __ToInvariantString_ApproximateCacheCount = 0;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        public static string ToInvariantString(this TimeoutableAsyncCallResult value)
        {
            uint index = (uint)value;
            if (index < (uint)__ToInvariantString_LookupArray.Length)
            {
                return __ToInvariantString_LookupArray[index];
            }

            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
            }

            string result;
            if (__ToInvariantString_CacheDictionary.TryGetValue((int)value, out result))
            {
                return result;
            }

            result = value.ToString();

            // Due to concurrency the cache count may be off by a couple, but since objects can remain for a long time
            // in our cache once generated, we can't allow it to grow without bound since each item is quite large 
            // object we are caching here.
            if (__ToInvariantString_ApproximateCacheCount < 256)
            {
                System.Threading.Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                __ToInvariantString_CacheDictionary[(int)value] = result;
            }

            return result;
        }
    }
}

namespace Common.Tasks
{
    public static class CancellableAsyncCallResultExtensions
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = new string[] { "Ok", "Cancelled", "Exception" };

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static System.Collections.Concurrent.ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary = null;

        private static volatile int __ToInvariantString_ApproximateCacheCount = 0;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        public static string ToInvariantString(this CancellableAsyncCallResult value)
        {
            uint index = (uint)value;
            if (index < (uint)__ToInvariantString_LookupArray.Length)
            {
                return __ToInvariantString_LookupArray[index];
            }

            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
            }

            string result;
            if (__ToInvariantString_CacheDictionary.TryGetValue((int)value, out result))
            {
                return result;
            }

            result = value.ToString();

            // Due to concurrency the cache count may be off by a couple, but since objects can remain for a long time
            // in our cache once generated, we can't allow it to grow without bound since each item is quite large 
            // object we are caching here.
            if (__ToInvariantString_ApproximateCacheCount < 256)
            {
                System.Threading.Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                __ToInvariantString_CacheDictionary[(int)value] = result;
            }

            return result;
        }
    }
}
