// Stand-in for Microsoft.Skype.Identity.CertificateValidation (validator builders, ICertificateValidator, CloudType,
// CertificateValidationException, Evaluators.EvaluatorStatus): a plain validator of validity period, issuer and common name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Metering;
using Microsoft.Skype.Identity.CertificateValidation.Evaluators;

namespace Microsoft.Skype.Identity.CertificateValidation.Evaluators
{
    /// <summary>Why a certificate was refused.</summary>
    public enum EvaluatorStatus
    {
        BadCertificate,
        Expired,
        UntrustedIssuer,
    }
}

namespace Microsoft.Skype.Identity.CertificateValidation
{
    /// <summary>The cloud whose certificate authorities are trusted.</summary>
    public enum CloudType
    {
        Public,
        USGovernment,
        USGovernmentDoD,
        ChinaGovernment,
        China,
    }

    /// <summary>Checks a certificate; the returned task faults with <see cref="CertificateValidationException"/> when it is refused.</summary>
    public interface ICertificateValidator : IDisposable
    {
        Task ValidateAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default);
    }

    public class CertificateValidationException : Exception
    {
        public CertificateValidationException(string message, EvaluatorStatus status, X509Certificate2 certificate)
            : base(message)
        {
            Status = status;
            Certificate = certificate;
        }

        public EvaluatorStatus Status { get; }

        public X509Certificate2 Certificate { get; }
    }

    /// <summary>
    /// Collects the checks of a validator. Every validator checks the validity period; a CA chain
    /// check accepts a certificate whose issuer common name is the first name of one of the chains;
    /// a common name check accepts only the listed names (case ignored).
    /// </summary>
    public abstract class CertificateValidatorBuilder
    {
        private readonly ILogger _logger;
        private List<string> _issuers;
        private List<string> _commonNames;

        protected CertificateValidatorBuilder(CloudType cloudType, ILoggerFactory loggerFactory, IMeter meter)
        {
            CloudType = cloudType;
            _logger = loggerFactory.CreateLogger(GetType().Name);
        }

        public CloudType CloudType { get; }

        public CertificateValidatorBuilder WithCAChainValidation(IEnumerable<IEnumerable<string>> caChains)
        {
            _issuers = caChains.Select(chain => chain.First()).ToList();
            return this;
        }

        public CertificateValidatorBuilder WithCommonNameValidation(IEnumerable<string> commonNames)
        {
            _commonNames = commonNames.ToList();
            return this;
        }

        public ICertificateValidator Build()
        {
            return new Validator(_logger, _issuers, _commonNames);
        }

        private sealed class Validator : ICertificateValidator
        {
            private readonly ILogger _logger;
            private readonly List<string> _issuers;
            private readonly List<string> _commonNames;

            public Validator(ILogger logger, List<string> issuers, List<string> commonNames)
            {
                _logger = logger;
                _issuers = issuers;
                _commonNames = commonNames;
            }

            public Task ValidateAsync(X509Certificate2 certificate, CancellationToken cancellationToken = default)
            {
                if (certificate == null)
                {
                    return Refuse("No certificate", EvaluatorStatus.BadCertificate, null);
                }
                DateTime now = DateTime.Now;
                if (now < certificate.NotBefore || now > certificate.NotAfter)
                {
                    return Refuse("Certificate is outside its validity period", EvaluatorStatus.Expired, certificate);
                }
                if (_issuers != null && !_issuers.Contains(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true), StringComparer.OrdinalIgnoreCase))
                {
                    return Refuse("Certificate issuer is not trusted", EvaluatorStatus.UntrustedIssuer, certificate);
                }
                if (_commonNames != null && !_commonNames.Contains(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false), StringComparer.OrdinalIgnoreCase))
                {
                    return Refuse("Certificate common name is not allowed", EvaluatorStatus.BadCertificate, certificate);
                }
                return Task.CompletedTask;
            }

            public void Dispose()
            {
            }

            private Task Refuse(string message, EvaluatorStatus status, X509Certificate2 certificate)
            {
                _logger.LogInformation("{Message}: {Subject}", message, certificate?.Subject);
                return Task.FromException(new CertificateValidationException(message, status, certificate));
            }
        }
    }

    /// <summary>Builds validators of the certificates that servers present.</summary>
    public sealed class ServerCertificateValidatorBuilder : CertificateValidatorBuilder
    {
        public ServerCertificateValidatorBuilder(CloudType cloudType, ILoggerFactory loggerFactory, IMeter meter)
            : base(cloudType, loggerFactory, meter)
        {
        }
    }

    /// <summary>Builds validators of the certificates that clients present (mutual TLS).</summary>
    public sealed class ClientCertificateValidatorBuilder : CertificateValidatorBuilder
    {
        public ClientCertificateValidatorBuilder(CloudType cloudType, ILoggerFactory loggerFactory, IMeter meter)
            : base(cloudType, loggerFactory, meter)
        {
        }
    }
}
