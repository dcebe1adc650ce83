// Stand-in for .NET Framework's System.Security.Cryptography.ProtectedMemory and MemoryProtectionScope (DPAPI's
// CryptProtectMemory): encrypts a buffer in place with AES under a random key made once per process, so that
// a secret held in memory is unreadable until it is unprotected again.
namespace System.Security.Cryptography
{
    public enum MemoryProtectionScope
    {
        SameProcess = 0,
        CrossProcess = 1,
        SameLogon = 2,
    }

    public static class ProtectedMemory
    {
        /// <summary>The protected buffer's length must be a multiple of this.</summary>
        private const int BlockSize = 16;

        private static readonly Lazy<Aes> _aes = new Lazy<Aes>(() =>
        {
            Aes aes = Aes.Create();
            aes.GenerateKey();
            return aes;
        });

        private static readonly byte[] _iv = RandomNumberGenerator.GetBytes(BlockSize);

        public static void Protect(byte[] userData, MemoryProtectionScope scope)
        {
            Check(userData, scope);
            lock (_aes)
            {
                _aes.Value.EncryptCbc(userData, _iv, userData, PaddingMode.None);
            }
        }

        public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope)
        {
            Check(encryptedData, scope);
            lock (_aes)
            {
                _aes.Value.DecryptCbc(encryptedData, _iv, encryptedData, PaddingMode.None);
            }
        }

        private static void Check(byte[] data, MemoryProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(data);
            if (data.Length == 0 || data.Length % BlockSize != 0)
            {
                throw new CryptographicException("The data to protect must be a multiple of 16 bytes long.");
            }
            if (scope != MemoryProtectionScope.SameProcess)
            {
                throw new PlatformNotSupportedException("Only MemoryProtectionScope.SameProcess is kept here: no other process shares the key.");
            }
        }
    }
}
