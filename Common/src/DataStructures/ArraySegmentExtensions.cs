/*
 * Byte-pattern search helpers for ArraySegment<byte>. StartsWith compares a pattern with the
 * segment's first bytes, and IndexOf scans forward for the first full match and returns its
 * position in the underlying array, not relative to the segment.
 */
namespace Common.DataStructures
{
    using System;

    public static class ArraySegmentExtensions
    {
        public static bool StartsWith(this ArraySegment<byte> seg, byte[] bytes)
        {
            if (seg.Array == null || bytes == null)
                return false;

            // An empty pattern matches any segment; the length check then keeps the loop inside
            // the segment.
            if (bytes.Length == 0)
                return true;

            if (seg.Count < bytes.Length)
                return false;

            for (var i = 0; i < bytes.Length; ++i)
            {
                if (seg.Array[seg.Offset + i] != bytes[i])
                    return false;
            }

            return true;
        }

        public static int IndexOf(this ArraySegment<byte> seg, byte[] bytes, int? startAt = null)
        {
            if (startAt is < 0)
                return -1;

            if (seg.Array == null || bytes == null)
                return -1;

            // Positions are absolute, and startAt counts from the array start, defaulting to
            // seg.Offset; with Offset 10 and the match at the segment's third byte, the result is
            // 12.
            if (bytes.Length == 0)
                return seg.Offset;

            var overlayIndex = 0;
            var seekAt = startAt ?? seg.Offset;

            for (var i = seekAt; i < seg.Offset + seg.Count; ++i)
            {
                if (seg.Array[i] == bytes[overlayIndex])
                {
                    ++overlayIndex;

                    // seek more forward
                    if (overlayIndex == bytes.Length)
                        return i - overlayIndex + 1;
                }
                else
                {
                    // The scan resumes one byte after the start of the partial match, so
                    // overlapping patterns are found. For example "aab" is found in "aaab".
                    i -= overlayIndex;
                    overlayIndex = 0;
                }
            }

            // not found
            return -1;
        }
    }
}
