/*
 * Carries the fields of a signature: issuer, permissions, resource, a continuous access evaluation
 * flag, and signed start and expiry as Unix timestamps.
 */
namespace TrouterLibrary.Trouter.Model
{
    public class SignatureData
    {
        public string Issuer { get; set; }

        public long SignedStartUnixTimestamp { get; set; }

        public long SignedExpiryUnixTimestamp { get; set; }

        public string SignedPermissions { get; set; }

        public bool SignedContinuousAccessEvaluation { get; set; }

        public string SignedResource { get; set; }
    }
}
