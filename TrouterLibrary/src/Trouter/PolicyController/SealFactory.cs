/*
 * Registers and configures S2S authentication in the service collection. AddTrouterS2SAuth first
 * registers validated S2SAuthBuilderOptions, whose certificate and instance identification are
 * filled from the trouter configuration and environment. It then passes ConfigureSeal to
 * AddS2SAuth. ConfigureSeal resolves those options and chains three builder steps: a pre-PFT AAD
 * inbound policy, a skypetoken validator with its inbound policy, and a skypetoken-to-AAD
 * migration provider. The first and last steps are skipped when the AAD inbound policy is disabled
 * in configuration; the skypetoken step always runs.
 */
using System;
using Common.Certificate;
using Common.Config;
using Common.Util;
using Microsoft.Azure.Management.ResourceManager.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.IC3.Auth.Seal.Core.ServiceCollection;
using Microsoft.IC3.Auth.Seal.Core.ServiceCollection.Options;
using Microsoft.IC3.Auth.Seal.Providers.S2STokens;
using Microsoft.IC3.Auth.Seal.Providers.S2STokens.AadMigration;
using Microsoft.IC3.Auth.Seal.Providers.S2STokens.AadMigration.Abstractions;
using Microsoft.IC3.Auth.Seal.Providers.S2STokens.Policies;
using Microsoft.IC3.Auth.Seal.Providers.Skypetoken;
using Microsoft.IC3.Auth.Seal.Providers.Skypetoken.Policies;
using Microsoft.IC3.Auth.Seal.RemoteConfiguration.Ecs;
using Microsoft.Skype.ECS.Client;
using Microsoft.Skype.Identity.CertificateValidation;
using Microsoft.Skype.Identity.Skypetoken;
using Microsoft.Skype.Identity.Skypetoken.Abstractions;
using Microsoft.Skype.Identity.Skypetoken.KeyDistribution;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Options.Validation;
using Microsoft.Extensions.Options;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.PolicyController
{
    public static class SealFactory
    {
        public static IServiceCollection AddTrouterS2SAuth(this IServiceCollection serviceCollection)
        {
            // Options configuration is registered before AddS2SAuth. ConfigureSeal later reads
            // InstanceIdentification from the resolved options, so it depends on
            // ConfigureAuthBuilderOptions having populated them.
            serviceCollection.WithS2SAuthBuilderOptionsConfiguration()
                    .AddS2SAuth(ConfigureSeal);

            return serviceCollection;
        }

        private static IServiceCollection WithS2SAuthBuilderOptionsConfiguration(this IServiceCollection serviceCollection)
        {
            // Configure<IServiceProvider> defers the work until the options are resolved. The
            // configuration and environment services are therefore read from the built provider,
            // not at registration time.
            serviceCollection.AddValidatedOptions<S2SAuthBuilderOptions, S2SAuthBuiderOptionsValidator>()
                    .Configure<IServiceProvider>(ConfigureAuthBuilderOptions);

            return serviceCollection;
        }

        private static void ConfigureAuthBuilderOptions(
                this S2SAuthBuilderOptions builderOptions, IServiceProvider serviceProvider)
        {
            var trouterConf = serviceProvider.GetRequiredService<IOptions<ITrouterConfiguration>>().Value;
            var envInfo = serviceProvider.GetRequiredService<IEnvironmentInfo>();

            builderOptions.ClientCertificate = trouterConf.ClientMtlsCertificate;

            // Any "EUAP" text is removed from the deployment region before lookup. A null region
            // setting stays null through the null-conditional and is passed to Region.Get as null.
            var region = Region.Get(trouterConf.Microsoft_WindowsAzure_Deployment_DataCenterRegion?.Replace("EUAP", string.Empty));
            // The service name, tree id and region set here are reused by
            // ConfigureSkypetokenPolicy to build the skypetoken SDK configuration.
            builderOptions.InstanceIdentification = new InstanceIdentification(
                    serviceName: "Trouter",
                    serviceTreeId: "00000000-0000-0000-0000-000000000000",
                    instanceRegion: region,
                    serviceInstanceId: trouterConf.Microsoft_WindowsAzure_Deployment_BuildNumber,
                    deploymentName: trouterConf.DeploymentName,
                    roleInstanceId: envInfo.InstanceId);
        }

        private static void ConfigureSeal(IServiceProvider serviceProvider, IS2SAuthBuilder s2SAuthBuilder)
        {
            var trouterConfig = serviceProvider.GetRequiredService<IOptions<ITrouterConfiguration>>().Value;
            var envInfo = serviceProvider.GetRequiredService<IEnvironmentInfo>();
            var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            var metrics = serviceProvider.GetRequiredService<IMeter>();
            var resolvedAuthOptions = serviceProvider.GetRequiredService<IOptions<S2SAuthBuilderOptions>>().Value;

            // The steps run in this order on one builder. Each returns the builder, and a disabled
            // step returns it unchanged, so the chain never breaks.
            s2SAuthBuilder
                    .ConfigurePrePftPolicy(trouterConfig, loggerFactory)
                    .ConfigureSkypetokenPolicy(trouterConfig, resolvedAuthOptions.InstanceIdentification, loggerFactory, metrics)
                    .ConfigureSkypeTokenToAadMigration(trouterConfig, envInfo, loggerFactory);
        }

        private static IS2SAuthBuilder ConfigureSkypeTokenToAadMigration(
                this IS2SAuthBuilder sealBuilder, ITrouterConfiguration config, IEnvironmentInfo environmentInfo, ILoggerFactory loggerFactory)
        {
            // Uses the same switch as the pre-PFT policy, so the migration provider is wired
            // exactly when that policy is.
            if (!config.SealFactoryConfiguration.IsAadInboundPolicyEnabled)
            {
                return sealBuilder;
            }

            var ecsEnvironment = EcsClientConstants.ParseEnvironmentType(config);
            var factory = new AadMigrationSettingsEcsFactory();
            var ecsOptions = new EcsSettingsOptions
            {
                AgentName = "TrouterService",
                ClientName = "AzureService",
                KeyName = "SkypeToAadMigration",
                ServiceName = "Trouter",
                DefaultRequestIdentifiers = config.GetEcsDefaultRequestIdentifiers(environmentInfo)
            };
            // ConfigureSeal is synchronous, so this blocks until the ECS-backed provider is
            // created. Any exception from CreateAsync propagates out of the S2S auth setup at this
            // call.
            var provider = factory.CreateAsync(ecsOptions, ecsEnvironment, loggerFactory).ConfigureAwait(false).GetAwaiter().GetResult();

            return sealBuilder.ConfigureS2STokensProviderBuilder(s => s.WithSkypeTokenToAadMigration(provider));
        }

        private static IS2SAuthBuilder ConfigurePrePftPolicy(
                this IS2SAuthBuilder sealBuilder, ITrouterConfiguration config, ILoggerFactory loggerFactory)
        {
            if (!config.SealFactoryConfiguration.IsAadInboundPolicyEnabled)
            {
                // Unlike the migration step, this step logs a warning when disabled, which makes
                // the disabled AAD path visible in logs.
                loggerFactory.CreateLogger("SealFactory").LogWarning("AadInboundPolicy is disabled.");
                return sealBuilder;
            }

            var conf = config.SealFactoryConfiguration.AadInboundPolicyConfiguration;

            // The authority and audiences come straight from AadInboundPolicyConfiguration under
            // the policy name given here.
            var policy = new PrePftTokenInboundPolicy("TrouterClient.PrePft", conf.Authority, conf.Audiences);
            return sealBuilder.WithInboundPolicy(policy);
        }

        private static IS2SAuthBuilder ConfigureSkypetokenPolicy(this IS2SAuthBuilder sealBuilder, ITrouterConfiguration config, InstanceIdentification instanceIdentification, ILoggerFactory loggerFactory, IMeter meter)
        {
            // Parsing ignores case and accepts only defined enum members. Anything else is
            // rejected through Throws.ArgumentOutOfRangeException before the builder is touched.
            if (!EnumUtil.TryParseDefined<SkypetokenEnvironment>(config.SkypetokenEnvironment, ignoreCase: true, out var skypetokenEnvironment))
            {
                Throws.ArgumentOutOfRangeException(nameof(config.SkypetokenEnvironment), config.SkypetokenEnvironment, "Unknown environment type");
            }

            // The tree id gets a "t:" prefix for the SDK, so an id X becomes "t:X".
            var serviceTreeId = $"t:{instanceIdentification.ServiceTreeId}";
            // The server certificate validator is chosen by the ECS environment setting, not by
            // the parsed skypetoken environment.
            var serverCertificateValidator = CertificateValidatorFactory.BuildServerCertificateValidator(config.EcsEnvironment, loggerFactory, meter);
            var skypetokenSdkConfiguration =
                new SkypetokenSdkConfigurationBuilder(instanceIdentification.ServiceName, serviceTreeId, instanceIdentification.InstanceRegion, skypetokenEnvironment, serverCertificateValidator)
                    .WithClientCertificate(config.ClientMtlsCertificate)
                    .WithEnvironmentSpecifics(skypetokenEnvironment, config)
                    .Build();

            var skypetokenEcsConfiguration = new SkypetokenEcsConfiguration("SkypetokenSdk");

            var skypetokenValidatorBuilder = SkypetokenValidatorBuilder.WithSdkConfiguration(skypetokenSdkConfiguration)
                                                                       .WithEcsConfiguration(skypetokenEcsConfiguration)
                                                                       .WithLogging(loggerFactory);

            var skypetokenInboundPolicy = new SkypetokenInboundPolicy("TrouterClient.Skypetoken");

            // The validator builder goes to the skypetoken provider, and the named inbound policy
            // is added to the same S2S builder.
            return sealBuilder.ConfigureSkypetokenProviderBuilder(skypetokenValidatorBuilder).WithInboundPolicy(skypetokenInboundPolicy);
        }

        private static SkypetokenSdkConfigurationBuilder WithEnvironmentSpecifics(this SkypetokenSdkConfigurationBuilder skypetokenConfigBuilder, SkypetokenEnvironment environment, ITrouterConfiguration config)
        {
            // The branches are exclusive. LocalDev, TestStaging and ProdStaging only disable
            // revocation and get no configured keys. Every other defined environment keeps
            // revocation and adds the configured initial keys and namespace key ids as signature
            // validation public keys.
            switch (environment)
            {
                case SkypetokenEnvironment.LocalDev:
                case SkypetokenEnvironment.TestStaging:
                case SkypetokenEnvironment.ProdStaging:
                    return skypetokenConfigBuilder.DisableRevocation();
                default:
                    return skypetokenConfigBuilder.AddSignatureValidationPublicKeys(new ActiveKeysConfiguration(
                             config.SkypeTokenSdkInitialKeys, config.SkypeTokenSdkInitialNamespaceKeyIds));
            }
        }
    }
}
