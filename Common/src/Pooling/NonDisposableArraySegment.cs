using System;

namespace Common.Pooling
{
    /// <summary>
    /// Gives an array that is not pooled the shape of a pooled segment; Dispose does nothing, so the
    /// same instance can be handed out and disposed any number of times.
    /// </summary>
    public sealed class NonDisposableArraySegment<T> : IDisposableArraySegment<T>
    {
        public static readonly NonDisposableArraySegment<T> Empty = new NonDisposableArraySegment<T>(System.Array.Empty<T>());

        public NonDisposableArraySegment(T[] array)
            : this(new ArraySegment<T>(array))
        {
        }

        public NonDisposableArraySegment(ArraySegment<T> segment)
        {
            ArraySegment = segment;
        }

        public ArraySegment<T> ArraySegment { get; }

        public T[] Array => ArraySegment.Array;

        public int Offset => ArraySegment.Offset;

        public int Count => ArraySegment.Count;

        public void Dispose()
        {
        }
    }
}
