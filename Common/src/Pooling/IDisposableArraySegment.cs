/*
 * A disposable view of Count items in Array, starting at Offset.
 */
using System;


namespace Common.Pooling
{
    public interface IDisposableArraySegment<T> : IDisposable
    {
        ArraySegment<T> ArraySegment { get; }
        T[] Array { get; }
        int Offset { get; }
        int Count { get; }
    }
}
