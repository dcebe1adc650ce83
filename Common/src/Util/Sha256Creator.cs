namespace Common.Util
{
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Helpers for SHA256 hash computation.
    /// </summary>
    public static class Sha256Creator
    {
        /// <summary>
        /// Creates SHA256 hash of specified string.
        /// </summary>
        /// <param name="value">The string to hash.</param>
        /// <returns>Computed hash bytes.</returns>
        public static byte[] Create(string value)
        {
            // A null string gives a null hash instead of an exception.
            if (value == null)
            {
                return null;
            }

            using (var sha = SHA256.Create())
            {
                // Hashes the UTF-8 bytes, so equal strings give the same 32-byte hash on every
                // process and machine.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            }
        }
    }
}
