/*
 * Describes the body of an anonymous socket authentication request: the headers to authenticate
 * with, plus a signature over a resource. JsonPropertyName maps each property to a short wire name
 * (sr, issuer, sp, se, st, sig). These names match the keys AuthAllocation.ToJsonString writes
 * inside its connectparams object, so the values handed out there can be sent back here. The
 * record is immutable after construction through init-only properties.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace TrouterLibrary.Trouter.Model
{
    [ExcludeFromCodeCoverage]
    public record AnonymousSocketAuthenticationRequest
    {
        public AnonymousSocketAuthenticationRequest(
            Dictionary<string, string> Headers,
            string SignedResource,
            string Issuer,
            string SignedPermissions,
            long SignedExpiry,
            long SignedStart,
            string Signature)
        {
            this.Headers = Headers;
            this.SignedResource = SignedResource;
            this.Issuer = Issuer;
            this.SignedPermissions = SignedPermissions;
            this.SignedExpiry = SignedExpiry;
            this.SignedStart = SignedStart;
            this.Signature = Signature;
        }

        /// <summary>
        /// AnonymousSocketAuthenticationRequestStateParser enumerates this dictionary without a
        /// null check, so it must be non-null by the time the request is parsed; each key holds
        /// exactly one value.
        /// </summary>
        [JsonPropertyName("headers")]
        public Dictionary<string, string> Headers { get; init; }

        [JsonPropertyName("sr")]
        public string SignedResource { get; init; }

        [JsonPropertyName("issuer")]
        public string Issuer { get; init; }

        [JsonPropertyName("sp")]
        public string SignedPermissions { get; init; }

        /// <summary>
        /// Expiry and start are whole numbers, matching the Unix-second values SignatureData
        /// produces for the same keys.
        /// </summary>
        [JsonPropertyName("se")]
        public long SignedExpiry { get; init; }

        [JsonPropertyName("st")]
        public long SignedStart { get; init; }

        [JsonPropertyName("sig")]
        public string Signature { get; init; }

        /// <summary>
        /// Returns all seven values in constructor order, so positional deconstruction lines up
        /// with construction.
        /// </summary>
        public void Deconstruct(
            out Dictionary<string, string> Headers,
            out string SignedResource,
            out string Issuer,
            out string SignedPermissions,
            out long SignedExpiry,
            out long SignedStart,
            out string Signature)
        {
            Headers = this.Headers;
            SignedResource = this.SignedResource;
            Issuer = this.Issuer;
            SignedPermissions = this.SignedPermissions;
            SignedExpiry = this.SignedExpiry;
            SignedStart = this.SignedStart;
            Signature = this.Signature;
        }
    }
}
