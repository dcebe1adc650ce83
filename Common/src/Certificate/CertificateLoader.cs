/*
 * Finds a certificate by a subject given as "CN=name", searching the personal (My) store of the
 * current user and then of the local machine. Only certificates whose subject's CN component
 * equals that full string, ignoring case, are kept, because a store search by subject name can
 * match more loosely. The one with the latest NotBefore is returned. Input without the prefix, or
 * with no match, ends in KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Common.Certificate
{
    public static class CertificateLoader
    {
        public const string SubjectPrefix = "CN=";

        /// <summary>
        /// Separator that Format(false) places between distinguished-name components.
        /// </summary>
        private static readonly string[] _commaAndSpace = { ", " };

        /// <summary>
        ///     Retrieves the latest issued certificate for the given certificate subject name.
        /// </summary>
        /// <param name="subjectName">The subject name of form "CN=&lt;common name>"</param>
        /// <returns>Found <see cref="X509Certificate2" /></returns>
        public static X509Certificate2 BySubjectName(string subjectName)
        {
            // The prefix check ignores case; for example "cn=host" passes and is later compared
            // with the subject's "CN=host", also ignoring case.
            if (subjectName.StartsWith(SubjectPrefix, System.StringComparison.OrdinalIgnoreCase))
            {
                var latestIssuedCertificate = GetLatestIssuedCertificate(FetchCertificatesBySubject(subjectName));
                if (latestIssuedCertificate != null)
                {
                    return latestIssuedCertificate;
                }
            }

            throw new KeyNotFoundException("Certificate with SubjectName '" + subjectName + "' was not found in StoreLocation.LocalMachine or StoreLocation.CurrentUser");
        }

        private static IEnumerable<X509Certificate2> FetchCertificatesBySubject(string subjectNameWithPrefix)
        {
            // The prefix is stripped for the store query, while the full prefixed string is kept
            // for the exact comparison.
            string subjectName = subjectNameWithPrefix.Substring(SubjectPrefix.Length);
            foreach (StoreLocation storeLocation in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                var certificatesBySubject = FindCertificates(subjectName, X509FindType.FindBySubjectName, StoreName.My, storeLocation);
                foreach (var certificate in certificatesBySubject)
                {
                    if (subjectNameWithPrefix.Equals(ReadCommonNameFromSubject(certificate.SubjectName),
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        yield return certificate;
                    }
                }
            }
        }

        private static string ReadCommonNameFromSubject(System.Security.Cryptography.AsnEncodedData subjectDistinguishedName)
        {
            // Takes the first component that starts with an uppercase "CN=" (ordinal); a subject
            // with no such component makes First throw InvalidOperationException.
            return subjectDistinguishedName.Format(false)
                .Split(_commaAndSpace, System.StringSplitOptions.RemoveEmptyEntries)
                .First(component => component.StartsWith(SubjectPrefix, System.StringComparison.Ordinal));
        }

        private static X509Certificate2Collection FindCertificates(string identifier, X509FindType identifierType, StoreName storeName, StoreLocation storeLocation)
        {
            // An empty or whitespace name, as from the input "CN=", yields no certificates and
            // therefore the not-found exception.
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return new X509Certificate2Collection();
            }

            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly false includes expired and untrusted certificates; the choice among
                // them rests only on the NotBefore comparison.
                return store.Certificates.Find(identifierType, identifier, validOnly: false);
            }
        }

        private static X509Certificate2 GetLatestIssuedCertificate(IEnumerable<X509Certificate2> certificates)
        {
            X509Certificate2 latestCertificate = null;
            foreach (var cert in certificates)
            {
                // Only a strictly later NotBefore replaces the current pick, so on ties the first
                // one found is kept, with current user searched before local machine.
                if (latestCertificate == null || cert.NotBefore > latestCertificate.NotBefore)
                {
                    latestCertificate = cert;
                }
            }

            return latestCertificate;
        }
    }
}
