namespace Common.Util
{
    using System.Runtime.CompilerServices;
    using System;

    /// <summary>
    /// Security extension methods.
    /// </summary>
    public static class SecurityExtensions
    {
        /// <summary>
        /// Compares two byte sequences in a semi-constant-time way.
        /// It'll always take pretty much the same amount of time to compare two sequences of same length.
        /// </summary>
        /// <param name="left">The first sequence.</param>
        /// <param name="right">The second sequence.</param>
        /// <returns>True if the sequences are equal, false otherwise.</returns>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static bool SequenceConstTimeEqual(this byte[] left, ArraySegment<byte> right)
        {
            // Unlike other comparisons, a null left operand returns false instead of throwing, and
            // a length mismatch returns early, so only the time spent on equal-length input is
            // independent of the contents.
            if (left == null)
            {
                return false;
            }

            if (left.Length != right.Count)
            {
                return false;
            }

            // all the bytes will be XORed (well, actually OR here, because there cannot be negative values), result will be 0 if the arrays are equal
            // regarding XOR vs OR - they are actually equivalent: if all the bits are 0s, both operations produce 0 (after loop end), if not, both produce at least 1.
            //  to be more precise: XOR  produces 0 if all the bits in all bytes are zeroed, and 'anything higher' otherwise
            //                      OR   produces 0 if all the bits in all bytes are zeroed, and 'anything higher' otherwise
            var result = 0;
            for (var i = 0; i < left.Length; ++i)
            {
                // Byte differences lie between -255 and 255; a negative difference sets high bits,
                // so the OR stays nonzero for any mismatch. Example: 3 - 5 = -2, which is nonzero.
                result |= left[i] - right.Array[right.Offset + i];
            }

            // NoInlining and NoOptimization keep the JIT from adding an early exit to the loop.
            return result == 0;
        }

        /// <summary>
        /// Compares two byte sequences in a semi-constant-time way.
        /// It'll always take pretty much the same amount of time to compare two sequences of same length.
        /// </summary>
        /// <param name="left">The first sequence.</param>
        /// <param name="right">The second sequence.</param>
        /// <returns>True if the sequences are equal, false otherwise.</returns>
        public static bool SequenceConstTimeEqual(this byte[] left, byte[] right)
        {
            // A null right operand gives false, and a null left operand is handled by the
            // overload.
            if (right == null)
            {
                return false;
            }

            return left.SequenceConstTimeEqual(new ArraySegment<byte>(right));
        }
    }
}
