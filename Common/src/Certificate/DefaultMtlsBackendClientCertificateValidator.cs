/*
 * Client certificate validator that watches the MtlsBackendCnames setting. On each rebuild it
 * accepts only certificates whose common name matches a configured name, where names may use '*'
 * masks, before the base client checks run.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.R9.Extensions.Metering;
using Microsoft.Skype.Identity.CertificateValidation;
using TrouterLibrary.Interfaces;

namespace Common.Certificate
{
    /// <summary>
    /// A default CertificateValidator that allows masked CNAMEs as defined by the MtlsBackendCnames config setting
    /// </summary>
    public class DefaultMtlsBackendClientCertificateValidator : MtlsBackendClientCertificateValidator
    {
        public DefaultMtlsBackendClientCertificateValidator(IOptionsMonitor<ICommonConfiguration> cfg, ILoggerFactory loggerFactory, IMeter meter)
            : base(cfg, "MtlsBackendCnames", () => cfg.CurrentValue.GetMtlsBackendCnameList(), loggerFactory, meter) { }

        protected override ICertificateValidator CreateCertificateValidator()
        {
            // The inner validator gets no CA chain and no common name list; the common name check
            // is done only by the masking wrapper, using the list read at rebuild time.
            return new MaskedCommonNameCertificateValidator(
                CertificateValidatorFactory.BuildClientCertificateValidator(_cfg.CurrentValue.Microsoft_WindowsAzure_Deployment_EnvironmentName, _loggerFactory, _meter, null, null),
                _getCnameListFunc.Invoke());
        }
    }
}
