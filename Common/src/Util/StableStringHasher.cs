namespace Common.Util
{
    using System;

    /// <summary>
    /// NOTE: On .NET Framework, String.GetHashCode implementation varies depending on field trial. This can cause problems with sharding.
    /// This is not a problem on .NET Core.
    /// </summary>
    public static class StableStringHasher
    {
        /// <summary>
        /// Produces a hash code that does not depend on field trials or the process.
        /// </summary>
        public static int GetStableHashCode(this string data)
        {
            // Throws on null. Characters are fed alternately into two djb2-style hashes (h * 33 ^
            // c) that are then combined, so the result is identical across processes and runs;
            // changing any constant changes every shard assignment.
            var span = data.AsSpan();
            int hash1 = 5381;
            int hash2 = hash1;

            int b;
            int i = 0;
            while (i < span.Length)
            {
                b = span[i++];
                hash1 = ((hash1 << 5) + hash1) ^ b;
                if (i >= span.Length)
                {
                    break;
                }

                b = span[i++];
                hash2 = ((hash2 << 5) + hash2) ^ b;
            }

            // Unchecked int arithmetic wraps on overflow, which is intended for hashing. An empty
            // string gives 5381 + 5381 * 1566083941, truncated to int.
            return hash1 + (hash2 * 1566083941);
        }
    }
}
