// Stand-in for Microsoft.IC3.Auth.Seal.Core's S2S auth service and its registration (Core.ServiceCollection,
// Core.ServiceCollection.Options): checks a request against the inbound policies in the order they were added.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.IC3.Auth.Seal.Core.Exceptions;
using Microsoft.IC3.Auth.Seal.Core.Identity;
using Microsoft.Skype.Identity.Skypetoken;
using Microsoft.Skype.Identity.Skypetoken.Abstractions;

namespace Microsoft.IC3.Auth.Seal.Core
{
    /// <summary>
    /// An inbound policy: finds its credential in a request and reads the identity from it, throwing
    /// when the credential is refused.
    /// </summary>
    public abstract class InboundPolicy : IInboundPolicy
    {
        protected InboundPolicy(string name, Protocol protocol)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Protocol = protocol;
        }

        public string Name { get; }

        public Protocol Protocol { get; }

        /// <summary>The credential of this policy in the request; null when there is none.</summary>
        internal abstract string FindArtifact(RequestState requestState);

        internal abstract UnifiedIdentity Validate(string artifact, S2SAuthBuilder providers);
    }

    /// <summary>Collects the policies and the providers that read their credentials.</summary>
    public sealed class S2SAuthBuilder : IS2SAuthBuilder
    {
        private readonly List<InboundPolicy> _policies = new List<InboundPolicy>();

        public S2SAuthBuilder(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        }

        internal ILoggerFactory LoggerFactory { get; }

        internal SkypetokenValidatorBuilder SkypetokenValidatorBuilder { get; set; }

        internal ISkypetokenValidator SkypetokenValidator { get; private set; }

        internal Providers.S2STokens.S2STokensProviderBuilder S2STokensProviderBuilder { get; } = new Providers.S2STokens.S2STokensProviderBuilder();

        public IS2SAuthBuilder WithInboundPolicy(IInboundPolicy inboundPolicy)
        {
            _policies.Add(inboundPolicy as InboundPolicy ?? throw new ArgumentException("Only the policies of this library can be added.", nameof(inboundPolicy)));
            return this;
        }

        public IS2SAuth Build()
        {
            SkypetokenValidator = SkypetokenValidatorBuilder?.Build();
            return new S2SAuth(_policies.ToArray(), this);
        }
    }

    internal sealed class S2SAuth : IS2SAuth
    {
        private readonly InboundPolicy[] _policies;
        private readonly S2SAuthBuilder _providers;
        private readonly ILogger _logger;

        public S2SAuth(InboundPolicy[] policies, S2SAuthBuilder providers)
        {
            _policies = policies;
            _providers = providers;
            _logger = providers.LoggerFactory.CreateLogger("Seal");
        }

        public Task<ValidationResult> ValidateAsync(RequestState requestState, CancellationToken cancellationToken = default)
        {
            if (requestState == null)
            {
                throw new ArgumentNullException(nameof(requestState));
            }
            cancellationToken.ThrowIfCancellationRequested();
            foreach (InboundPolicy policy in _policies)
            {
                string artifact = policy.FindArtifact(requestState);
                if (artifact == null)
                {
                    continue;
                }
                UnifiedIdentity identity;
                try
                {
                    identity = policy.Validate(artifact, _providers);
                }
                catch (Exception ex) when (ex is not SealException)
                {
                    _logger.LogInformation("{policy} refused the credential: {reason}", policy.Name, ex.Message);
                    throw new ArtifactValidationException(policy.Name + " refused the credential: " + ex.Message, policy, ex);
                }
                return Task.FromResult(ValidationResult.Success(policy.Protocol, identity));
            }
            throw new SealException("The request carries no credential that an inbound policy accepts.");
        }

        public UnifiedIdentity RetrieveUnifiedIdentity(ValidationResult validationResult)
        {
            if (validationResult == null || !validationResult.IsSuccess)
            {
                throw new InvalidOperationException("Only a successful validation names an identity.");
            }
            return validationResult.Identity;
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.Core.ServiceCollection
{
    using Microsoft.IC3.Auth.Seal.Core;

    public static class S2SAuthServiceCollectionExtensions
    {
        /// <summary>Registers the S2S auth service, built on first use by <paramref name="configure"/>.</summary>
        public static IServiceCollection AddS2SAuth(this IServiceCollection services, Action<IServiceProvider, IS2SAuthBuilder> configure)
        {
            return services.AddSingleton<IS2SAuth>(serviceProvider =>
            {
                var builder = new S2SAuthBuilder(serviceProvider.GetService<ILoggerFactory>());
                configure(serviceProvider, builder);
                return builder.Build();
            });
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.Core.ServiceCollection.Options
{
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.IC3.Auth.Seal.Core;

    public class S2SAuthBuilderOptions
    {
        /// <summary>The certificate the service shows when it calls the token services.</summary>
        public X509Certificate2 ClientCertificate { get; set; }

        public InstanceIdentification InstanceIdentification { get; set; }
    }

    /// <summary>The service must say who it is.</summary>
    public sealed class S2SAuthBuiderOptionsValidator : IValidateOptions<S2SAuthBuilderOptions>
    {
        public ValidateOptionsResult Validate(string name, S2SAuthBuilderOptions options)
        {
            if (options?.InstanceIdentification == null || string.IsNullOrEmpty(options.InstanceIdentification.ServiceName))
            {
                return ValidateOptionsResult.Fail("S2SAuthBuilderOptions.InstanceIdentification with a service name is required.");
            }
            return ValidateOptionsResult.Success;
        }
    }
}
