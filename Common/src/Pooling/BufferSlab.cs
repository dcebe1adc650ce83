using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Common.Pooling
{
    /// <summary>
    /// Pool of equal-sized buffers. Buffers are made on demand and up to maxPooledBuffers of them are
    /// kept for reuse once returned; a buffer taken while none is free comes from the heap. The high
    /// watermark is the largest number of buffers out at once, as a percentage of maxPooledBuffers.
    /// </summary>
    public sealed class BufferSlab<T>
    {
        private readonly int _bufferSize;
        private readonly int _maxPooledBuffers;
        private readonly ConcurrentBag<T[]> _free = new ConcurrentBag<T[]>();
        private int _pooled;
        private int _inUse;
        private int _highWatermark;

        public BufferSlab(int bufferSize, int maxPooledBuffers)
        {
            _bufferSize = bufferSize;
            _maxPooledBuffers = maxPooledBuffers;
        }

        public int BufferSize => _bufferSize;

        public ArraySegment<T> TakeBuffer()
        {
            int inUse = Interlocked.Increment(ref _inUse);
            int high;
            while (inUse > (high = Volatile.Read(ref _highWatermark)) && Interlocked.CompareExchange(ref _highWatermark, inUse, high) != high)
            {
            }

            if (_free.TryTake(out T[] buffer))
            {
                Interlocked.Decrement(ref _pooled);
                return new ArraySegment<T>(buffer);
            }

            return new ArraySegment<T>(new T[_bufferSize]);
        }

        /// <summary>
        /// Gives a buffer back; it is cleared first, so no data stays in the pool. Buffers of another
        /// size are not kept.
        /// </summary>
        public void ReturnBuffer(ArraySegment<T> buffer)
        {
            Interlocked.Decrement(ref _inUse);
            if (buffer.Array == null || buffer.Array.Length != _bufferSize)
            {
                return;
            }

            if (Interlocked.Increment(ref _pooled) <= _maxPooledBuffers)
            {
                System.Array.Clear(buffer.Array);
                _free.Add(buffer.Array);
                return;
            }

            Interlocked.Decrement(ref _pooled);
        }

        /// <summary>A buffer that goes back to the pool when disposed.</summary>
        public IDisposableArraySegment<T> TakeSegment()
        {
            return new PooledArraySegment<T>(TakeBuffer(), ReturnBuffer);
        }

        /// <summary>
        /// The high watermark since the last call, in percent of maxPooledBuffers; the next period
        /// starts from the buffers out now.
        /// </summary>
        public int GetAndClearHighWatermark()
        {
            int high = Interlocked.Exchange(ref _highWatermark, Volatile.Read(ref _inUse));
            return (int)(100L * high / Math.Max(1, _maxPooledBuffers));
        }
    }
}
