/*
 * Disposable contract for creating IDs, packing an ID and username hash into a token, and
 * extracting them again along with a wrong-node flag.
 */
using System;

namespace TrouterLibrary.Trouter.Core
{
    public interface ITokenManager : IDisposable
    {
        string GenerateToken(string inputId, byte[] usernameHash);
        string GenerateId();
        (string inputId, byte[] usernameHash, bool isWrongNode) ExtractId(string token);
    }
}
