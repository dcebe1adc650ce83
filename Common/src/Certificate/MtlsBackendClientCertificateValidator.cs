/*
 * Wraps a client certificate validator built from the current configuration and from a callback
 * that supplies the accepted common names. When a config key is given, a change to that key
 * rebuilds the validator and replaces the shared field. Later ValidateAsync calls then use the new
 * rules, while calls already running keep the old one. Subclasses change what is built by
 * overriding CreateCertificateValidator.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.R9.Extensions.Metering;
using Microsoft.Skype.Identity.CertificateValidation;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using TrouterLibrary.Interfaces;

namespace Common.Certificate
{
    /// <summary>
    /// A default mTLS certificate validator for 8-series clients. The validator can be initialised with a config to reload the context dynamically,
    /// or a static string array that defines the expected CN value(s) in the cert authenticaing our service.
    /// </summary>
    public class MtlsBackendClientCertificateValidator : ICertificateValidator, IDisposable
    {
        protected readonly IOptionsMonitor<ICommonConfiguration> _cfg;
        protected ICertificateValidator _certValidator;
        protected Func<string[]> _getCnameListFunc;
        protected ILoggerFactory _loggerFactory;
        protected IMeter _meter;

        public MtlsBackendClientCertificateValidator(IOptionsMonitor<ICommonConfiguration> cfg, string configKeyToWatch, Func<string[]> getCnameListFunc, ILoggerFactory loggerFactory, IMeter meter)
        {
            _cfg = cfg;
            _loggerFactory = loggerFactory;
            _meter = meter;
            _getCnameListFunc = getCnameListFunc;

            if (!string.IsNullOrEmpty(configKeyToWatch))
            {
                // The callback ignores the new value and rebuilds from cfg.CurrentValue and the
                // name callback.
                cfg.CurrentValue.Subscribe<string>(configKeyToWatch, (_) => { _certValidator = CreateCertificateValidator(); });
            }

            // Called from the constructor, so an override runs before any derived constructor body
            // and may rely only on the fields assigned above.
            _certValidator = CreateCertificateValidator();
        }

        protected virtual ICertificateValidator CreateCertificateValidator()
        {
            return CertificateValidatorFactory
                .BuildClientCertificateValidator(_cfg.CurrentValue.Microsoft_WindowsAzure_Deployment_EnvironmentName, _loggerFactory, _meter, null, _getCnameListFunc.Invoke());
        }

        public Task ValidateAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _certValidator.ValidateAsync(certificate, cancellationToken);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _certValidator.Dispose();
        }
    }
}
