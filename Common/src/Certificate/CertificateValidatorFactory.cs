/*
 * Builds server or client certificate validators from the validation library's builders. The cloud
 * type comes from an environment name, and CA chain and common name checks are added only when
 * those arguments are non-null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Metering;
using Microsoft.Skype.Identity.CertificateValidation;

namespace Common.Certificate
{
    public static class CertificateValidatorFactory
    {
        public static ICertificateValidator BuildServerCertificateValidator(
            string ecsEnvironment,
            ILoggerFactory loggerFactory,
            IMeter meter,
            IEnumerable<IEnumerable<string>> caChain = null)
        {
            // An unknown environment throws before any builder is created.
            CertificateValidatorBuilder validatorBuilder = new ServerCertificateValidatorBuilder(ToCloudType(ecsEnvironment), loggerFactory, meter);

            if (caChain != null)
            {
                // The builder returned by the call is kept, so the added check is included in
                // Build.
                validatorBuilder = validatorBuilder.WithCAChainValidation(caChain);
            }

            return validatorBuilder.Build();
        }

        public static ICertificateValidator BuildClientCertificateValidator(
            string environment,
            ILoggerFactory loggerFactory,
            IMeter meter,
            IEnumerable<IEnumerable<string>> caChain,
            string[] commonNames)
        {
            CertificateValidatorBuilder validatorBuilder = new ClientCertificateValidatorBuilder(ToCloudType(environment), loggerFactory, meter);

            if (caChain != null)
            {
                validatorBuilder = validatorBuilder.WithCAChainValidation(caChain);
            }

            if (commonNames != null)
            {
                validatorBuilder = validatorBuilder.WithCommonNameValidation(commonNames);
            }

            return validatorBuilder.Build();
        }

        private static CloudType ToCloudType(string environment)
        {
            // Matching ignores case; a null name reaches the default branch and throws, as does
            // any name not listed here.
            switch (environment?.ToLowerInvariant())
            {
                case "production":
                case "integration":
                case "dogfood":
                case "canary":
                case "test":
                case "dev":
                    return CloudType.Public;

                case "dod":
                case "gcch":
                case "gcclow":
                case "gcc":
                    return CloudType.USGovernment;

                case "ag08":
                    return CloudType.ChinaGovernment;

                case "ag09":
                    return CloudType.USGovernmentDoD;

                case "gallatin":
                case "mooncake":
                    return CloudType.China;

                default:
                    throw new ArgumentOutOfRangeException(nameof(environment), environment, "Unknown environment type");
            }
        }
    }
}
