using System.Collections.Concurrent;
using System.Threading;

namespace Common.DataStructures
{
    public   static   class   UnexpectedResponseTypeExtensions
    {
        /// <summary> Gets invariant string representation of <see cref="UnexpectedResponseType" />.</summary>
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        public   static   string   ToInvariantString(this Common.DataStructures.UnexpectedResponseType value)
        {
            var index = (uint)value;
            switch (index)
            {
                case 0: { return "OtherNode"; }
                case 1: { return "MessageStore"; }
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
        private static ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static volatile int __ToInvariantString_ApproximateCacheCount;
    }
}
