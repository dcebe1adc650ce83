using System;
using System.Text;
using System.Threading;

namespace Common.Pooling
{
    /// <summary>
    /// One StringBuilder per thread and per instance, handed out empty by Get. The builder is valid
    /// only until the next Get on the same thread, so callers take its string before building
    /// another one. A builder that grew past the retained capacity is dropped, so no thread keeps a
    /// large buffer.
    /// </summary>
    public sealed class ThreadLocalStringBuilder
    {
        private readonly int _initialCapacity;
        private readonly int _maxRetainedCapacity;
        private readonly ThreadLocal<StringBuilder> _builders;

        public ThreadLocalStringBuilder(int initialCapacity, int maxRetainedCapacity)
        {
            _initialCapacity = initialCapacity;
            _maxRetainedCapacity = maxRetainedCapacity;
            _builders = new ThreadLocal<StringBuilder>(() => new StringBuilder(initialCapacity));
        }

        /// <summary>
        /// Returns this thread's builder, emptied, with room for at least capacity characters.
        /// </summary>
        public StringBuilder Get(int capacity = 0)
        {
            StringBuilder builder = _builders.Value;
            if (builder.Capacity > _maxRetainedCapacity)
            {
                builder = new StringBuilder(Math.Max(_initialCapacity, capacity));
                _builders.Value = builder;
            }

            builder.Clear();
            builder.EnsureCapacity(capacity);
            return builder;
        }
    }
}
