/*
 * Checks that the identity hashed into a signed resource belongs to the authenticated client.
 * Missing inputs are rejected in turn: the signed resource, the client identity, its username, and
 * then the hash that the token manager extracts from the resource. If all are present, the
 * username is SHA-256 hashed and compared with the extracted hash. Every rejection goes through
 * Reject, which logs the reason and returns false, so callers get only a boolean.
 */
using Common.Util;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Core;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public sealed class IdentityValidator : IIdentityValidator
    {
        private readonly ITokenManager _tokenManager;
        private readonly ILogger _logger;
        
        public IdentityValidator(ITokenManager tokenManager, ILoggerFactory loggerFactory)
        {
            _tokenManager = Throws.IfNull(tokenManager, nameof(tokenManager));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(nameof(IdentityValidator));
        }

        public bool SignatureIdentityMatches(string? signedResource, IClientIdentity? clientIdentity)
        {
            if (signedResource is null || signedResource.Length == 0)
            {
                return Reject("Signed resource missing");
            }

            if (clientIdentity is null)
            {
                return Reject("Authentication token not valid");
            }

            string? username = clientIdentity.GetUsername();
            if (string.IsNullOrEmpty(username))
            {
                return Reject("Identity username missing");
            }

            // Only the second element of ExtractId's result, the identity hash, is used here.
            byte[]? identityHash = _tokenManager.ExtractId(signedResource).Item2;

            if (identityHash == null)
            {
                return Reject("Signature username hash missing");
            }

            byte[] usernameHash = Sha256Creator.Create(username);

            // A constant-time comparison keeps the time taken from revealing how many leading
            // bytes matched. Reject runs only when the hashes differ, and because it returns
            // false, the whole expression is false in that case.
            return SecurityExtensions.SequenceConstTimeEqual(identityHash, usernameHash) || Reject("Signed resource and token identity dont match");
        }

        /// <summary>
        /// Always returns false, so it can end a check as return Reject(...) or as the right side
        /// of ||.
        /// </summary>
        private bool Reject(string reason)
        {
            _logger.LogError("Signature identity does not match token identity, reason = {reason}", reason);
            return false;
        }
    }
}
