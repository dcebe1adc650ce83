namespace TrouterLibrary.Trouter.Core
{
    using global::Common.DataStructures;
    using global::Common.Text;
    using global::Common.Util;
    using Microsoft.R9.Extensions.Diagnostics;
    using TrouterLibrary.Interfaces;
    using TrouterLibrary.Trouter.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Util for message signing
    /// </summary>
    public class Notary : INotary
    {
        // Outgoing sign operations
        private readonly string _issuer;

        // Incoming validate operations
        private readonly IReadOnlyDictionary<string, string> _signers;

        private readonly ITrouterConfiguration _configuration;

        // Validation of signature can occur from multiple threads
        // This uses concurrently created HMAC instances to reduce locking
        private readonly ConcurrentKeyedBag<string, HMACSHA256> _hmacs = new ConcurrentKeyedBag<string, HMACSHA256>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configuration">Configuration used for all operations</param>
        public Notary(ITrouterConfiguration configuration)
        {
            _configuration = Throws.IfNull(configuration, nameof(configuration));
            _issuer = _configuration.PolicyControllerSignatureIssuer ?? throw new ArgumentException($"{nameof(_configuration.PolicyControllerSignatureIssuer)} is null", nameof(configuration));
            _signers = _configuration.SignerKeys ?? throw new ArgumentException($"{nameof(_configuration.SignerKeys)} is null", nameof(configuration));
            // Signing always uses the issuer's key, so the constructor fails early if that key is
            // absent rather than on the first Sign call.
            if (!_signers.ContainsKey(_issuer))
            {
                Throws.ArgumentException(nameof(_configuration.SignerKeys), $"Dictionary {nameof(_configuration.SignerKeys)} must contain key '{_issuer}'");
            }
        }

        /// <summary>
        /// This method validates the signature request.
        /// Returns a <see cref="Model.SignatureValidationResult"/> indicating the success or failure
        /// </summary>
        /// <param name="sigData">SignatureData model object</param>
        /// <param name="signature">Signature acquired from the sender</param>
        /// <param name="permission">Expected permissions of the SignatureData</param>
        /// <param name="warningInterval">Does not count as valid if expiration time occurs within warning interval</param>
        /// <returns>A result telling if the signature is valid, the ErrorCode and additional info on the failure reason</returns>
        public SignatureValidationResult Validate(
            SignatureData sigData,
            string signature,
            NotarizedPermission permission,
            TimeSpan warningInterval)
        {
            if (string.IsNullOrWhiteSpace(sigData.SignedResource))
            {
                return new SignatureValidationResult(
                    ISignatureValidationResult.FailureCode.MissingContent,
                    nameof(sigData.SignedResource));
            }

            if (string.IsNullOrWhiteSpace(sigData.Issuer))
            {
                return new SignatureValidationResult(
                    ISignatureValidationResult.FailureCode.MissingContent,
                    nameof(sigData.Issuer));
            }

            if (string.IsNullOrWhiteSpace(sigData.SignedPermissions) ||
                sigData.SignedPermissions.IndexOf(permission.ToInvariantString(), StringComparison.OrdinalIgnoreCase) < 0 ||
                sigData.SignedPermissions.Contains('\b'))
            {
                return new SignatureValidationResult(
                    ISignatureValidationResult.FailureCode.WrongPermissions,
                    permission.ToInvariantString().ToLowerInvariant());
            }

            var currentUTCTime = DateTime.UtcNow;
            if (sigData.SignedExpiryUnixTimestamp <= 0)
            {
                return new SignatureValidationResult(
                    ISignatureValidationResult.FailureCode.InvalidExpiration,
                    "SignedExpiry is before Epoch");
            }

            // Calculate numeric expiry into DateTime to do validation
            // Digital signature math for expiry is stricter than UInt32 max
            if (sigData.SignedExpiryUnixTimestamp >= (currentUTCTime.ToUnixTimestamp() + (uint.MaxValue >> 1)))
            {
                return new SignatureValidationResult(
                    ISignatureValidationResult.FailureCode.InvalidExpiration,
                    "SignedExpiry is too far in the future");
            }

            var earliestExpirationTime = currentUTCTime.Add(warningInterval);
            // With a one-minute warning interval, a signature expiring in 30 seconds is reported
            // as ExpiringSoon even though it has not expired.
            if (sigData.SignedExpiryUnixTimestamp.UnixTimestampToDateTime() < earliestExpirationTime)
            {
                return new SignatureValidationResult(
                    ISignatureValidationResult.FailureCode.ExpiringSoon,
                    $"Expiration {sigData.SignedExpiryUnixTimestamp}, earliest allowed {earliestExpirationTime}");
            }

            byte[] sig;
            try
            {
                sig = Base64Url.Decode(signature);
            }
            catch (FormatException)
            {
                // Prevents leaking additional szenario to attackers
                return SignatureValidationResult.InvalidSignature;
            }

            // Each configured scope is tried in order, so several scopes can stay valid at once;
            // the first match wins.
            foreach (var keyId in _configuration.NotaryScopesCollection)
            {
                // A missing issuer key fails on the first scope, so this is reported as
                // UnknownIssuer instead of a bad signature.
                if (!TryGenerateSignature(sigData, keyId, out byte[] sigChk))
                {
                    // Issuer is not configured to validate
                    return new SignatureValidationResult(
                        ISignatureValidationResult.FailureCode.UnknownIssuer,
                        sigData.Issuer);
                }

                // The comparison takes constant time so the time taken does not reveal how many
                // leading bytes matched.
                if (sig.SequenceConstTimeEqual(sigChk))
                {
                    return SignatureValidationResult.Valid;
                }
                // Check for a new scope machting the signature
            }

            // No scopes resulted in a matching signature
            // Prevents leaking additional szenario to attackers
            return SignatureValidationResult.InvalidSignature;
        }

        private bool TryGenerateSignature(SignatureData sigData, string scope, out byte[] signature)
        {
            var byteSeparator = '\b';

            // HMAC instances are not thread-safe, so each call takes one out of the bag
            // exclusively and returns it afterwards.
            if (!_hmacs.TryTake(sigData.Issuer, out HMACSHA256 hmac))
            {
                if (!_signers.TryGetValue(sigData.Issuer, out var signKey))
                {
                    signature = null;
                    return false;
                }

                hmac = new HMACSHA256(UTF8Encoding.UTF8.GetBytes(signKey));
            }

            var msgToSign = string.Join(byteSeparator.ToString(), GetPartsToSign(sigData));
            // The scope is appended directly after the last part with no separator.
            signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(msgToSign + scope));

            // At most 32 instances are pooled per issuer; extras made under load are disposed
            // instead of kept.
            if (_hmacs.Count(sigData.Issuer) < 32)
            {
                _hmacs.Add(sigData.Issuer, hmac);
            }
            else
            {
                hmac.Dispose();
            }

            return true;
        }

        private static IEnumerable<string> GetPartsToSign(SignatureData sigData)
        {
            yield return sigData.SignedResource;
            yield return sigData.SignedPermissions;
            // The start time is signed only when set, so a zero start produces the same message as
            // no start field.
            if (sigData.SignedStartUnixTimestamp > 0)
            {
                yield return sigData.SignedStartUnixTimestamp.ToString();
            }

            yield return sigData.SignedExpiryUnixTimestamp.ToString();
            if (sigData.SignedContinuousAccessEvaluation)
            {
                // must always come after SignedExpiry
                yield return "scae";
            }
        }

        /// <summary>
        /// This method signs the SignatureData object
        /// Sets the IssuerId and returns the signature as a string
        /// </summary>
        /// <param name="data">SignatureData object to be signed</param>
        /// <returns>The generated signature</returns>
        public string Sign(SignatureData data)
        {
            // Mutates the caller's object so the issuer sent along matches the key used.
            data.Issuer = _issuer;
            // Signing always uses the first scope; validation accepts any scope in the collection.
            var scopeKey = _configuration.NotaryScopesCollection.First();
            if (!TryGenerateSignature(data, scopeKey, out var sig))
            {
                Throws.ArgumentException(nameof(data.Issuer), $"Issuer {data.Issuer} is not configured to sign");
            }

            return Base64Url.Encode(sig);
        }
    }
}
