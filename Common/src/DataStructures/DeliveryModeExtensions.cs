using System.Collections.Concurrent;
using System.Threading;

namespace Common.DataStructures
{
    public   static   class   DeliveryModeExtensions
    {
        /// <summary> Gets invariant string representation of <see cref="DeliveryMode" />.</summary>
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        public   static   string   ToInvariantString(this Common.DataStructures.TrouterRequestContext.DeliveryMode value)
        {
            var index = (uint)value;
            if (index < __ToInvariantString_LookupArray.Length)
            {
                return __ToInvariantString_LookupArray[index];
            }

            if (__ToInvariantString_CacheDictionary is null)
            {
                // THREAD_SAFETY: Simple cache. Regardless of races the results will always be correct.
                __ToInvariantString_CacheDictionary = new ConcurrentDictionary<int, string>();
            }

            if (!__ToInvariantString_CacheDictionary.TryGetValue((int)index, out var result))
            {
                result = value.ToString();
                if (__ToInvariantString_ApproximateCacheCount < 256)
                {
                    Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                    __ToInvariantString_CacheDictionary[(int)index] = result;
                }
            }

            return result;
        }

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = { "Legacy", "TrySync", "Sync", "Async" };

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static volatile int __ToInvariantString_ApproximateCacheCount;
    }
}
