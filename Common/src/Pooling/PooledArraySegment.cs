using System;
using System.Threading;

namespace Common.Pooling
{
    /// <summary>
    /// A segment of a pooled array; the first Dispose hands the array back to its pool.
    /// </summary>
    internal sealed class PooledArraySegment<T> : IDisposableArraySegment<T>
    {
        private readonly Action<ArraySegment<T>> _return;
        private int _disposed;

        public PooledArraySegment(ArraySegment<T> segment, Action<ArraySegment<T>> returnToPool)
        {
            ArraySegment = segment;
            _return = returnToPool;
        }

        public ArraySegment<T> ArraySegment { get; }

        public T[] Array => ArraySegment.Array;

        public int Offset => ArraySegment.Offset;

        public int Count => ArraySegment.Count;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _return(ArraySegment);
            }
        }
    }
}
