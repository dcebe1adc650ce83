using Microsoft.Skype.Identity.CertificateValidation;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.Identity.CertificateValidation.Evaluators;

namespace Common.Certificate
{
    /// <summary>
    /// A ICertificateValidator with the additional ability to delegate common name (CN) validation via masking.
    /// </summary>
    public class MaskedCommonNameCertificateValidator : ICertificateValidator, IDisposable
    {
        private readonly ICertificateValidator _parent;
        private readonly Regex[] _allowedCommonNameRegexes;

        /// <summary>
        /// Validate the certificate subject common name. 
        /// </summary>
        /// <param name="parent">Optional, validation which will run after the common name check. not intended for chaining.</param>
        /// <param name="allowedCommonNames">A list of names to validate common names against. Optionally masked</param>
        public MaskedCommonNameCertificateValidator(ICertificateValidator parent, params string[] allowedCommonNames)
        {
            _parent = parent;
            // Null or empty allowedCommonNames makes every certificate fail the CN check.
            _allowedCommonNameRegexes = allowedCommonNames?.Select(ConvertMaskToRegex).ToArray() ?? Array.Empty<Regex>();
        }

        public Task ValidateAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default(CancellationToken))
        {
            // SimpleName falls back to other subject fields when there is no CN, so the value may
            // not be a CN.
            var commonName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (!IsCommonNameTrusted(commonName))
            {
                // The parent is not run when the CN check fails.
                return Task.FromException(new CertificateValidationException("Certificate common name doesn't match any of the allowed values", EvaluatorStatus.BadCertificate, certificate));
            }
            
            return _parent?.ValidateAsync(certificate, cancellationToken) ?? Task.CompletedTask;
        }

        public bool IsCommonNameTrusted(string commonName)
        {
            // A regex timeout throws RegexMatchTimeoutException rather than returning false.
            return _allowedCommonNameRegexes.Any(expr => expr.IsMatch(commonName));
        }

        private static Regex ConvertMaskToRegex(string mask)
        {
            var escaped = Regex.Escape(mask);
            const string anyWord = @"[^\s\.]*"; // any non-whitespace symbol except dot
            // "*" matches one label only: "*.contoso.com" accepts "a.contoso.com" but not
            // "a.b.contoso.com", and it does accept ".contoso.com".
            var pattern = $"^{escaped.Replace(@"\*", anyWord)}$";

            // The 100 ms timeout bounds matching time for each name checked.
            return new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
        }

        #region IDisposable support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            // The parent is owned by this validator and disposed with it.
            _parent?.Dispose();
        }

        #endregion
    }
}
