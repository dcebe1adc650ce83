/*
 * Holds the signed window, resource, permissions and issuer of a connection signature. It exposes
 * the start and expiry as Unix seconds for serialization.
 */
using System;
using Microsoft.R9.Extensions.Diagnostics;

namespace TrouterLibrary.Trouter.Model
{
    public class SignatureData
    {
        public DateTime SignedStart { get; set; }

        public DateTime SignedExpiry { get; set; }

        public string SignedResource { get; set; }

        public string SignedPermissions { get; set; }

        public string Issuer { get; set; }

        /// <summary>
        /// ToUniversalTime treats an Unspecified-kind value as local time; a UTC start of
        /// 1970-01-01 00:01:00 yields 60.
        /// </summary>
        public long SignedStartUnixTimestamp => new DateTimeOffset(SignedStart.ToUniversalTime()).ToUnixTimeSeconds();

        public long SignedExpiryUnixTimestamp => new DateTimeOffset(SignedExpiry.ToUniversalTime()).ToUnixTimeSeconds();

        public bool SignedContinuousAccessEvaluation { get; set; }
    }
}
