// Stand-in for websocket-sharp's extension methods: the one the OVOC connector calls.

using System;

namespace WebSocketSharp
{
    public static class Ext
    {
        /// <summary>
        /// A copy of length elements of array from startIndex.
        /// </summary>
        public static T[] SubArray<T>(this T[] array, int startIndex, int length)
        {
            T[] part = new T[length];
            Array.Copy(array, startIndex, part, 0, length);
            return part;
        }
    }
}
