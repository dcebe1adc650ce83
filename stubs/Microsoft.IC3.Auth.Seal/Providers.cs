// Stand-in for Microsoft.IC3.Auth.Seal.Providers.* (Skypetoken and S2STokens providers and their inbound policies,
// the AAD migration settings) and Microsoft.IC3.Auth.Seal.RemoteConfiguration.Ecs: a Skypetoken is read by the
// Skypetoken stand-in; an AAD bearer token (a JWT) is accepted when its audience is configured and it has not expired.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.IC3.Auth.Seal.Core.Identity;
using Microsoft.IC3.Auth.Seal.Providers.S2STokens.AadMigration.Abstractions;
using Microsoft.IC3.Auth.Seal.RemoteConfiguration.Ecs;
using Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User;
using Microsoft.Skype.ECS.Client;
using Microsoft.Skype.Identity.Skypetoken;
using Microsoft.Skype.Identity.Skypetoken.Abstractions;

namespace Microsoft.IC3.Auth.Seal.Providers.Skypetoken
{
    public static class SkypetokenS2SAuthBuilderExtensions
    {
        /// <summary>Skypetokens are read by the validator this builder makes.</summary>
        public static IS2SAuthBuilder ConfigureSkypetokenProviderBuilder(this IS2SAuthBuilder builder, SkypetokenValidatorBuilder validatorBuilder)
        {
            ((S2SAuthBuilder)builder).SkypetokenValidatorBuilder = validatorBuilder;
            return builder;
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.Providers.Skypetoken.Policies
{
    /// <summary>Accepts the Skypetoken of the X-Skypetoken header.</summary>
    public sealed class SkypetokenInboundPolicy : InboundPolicy
    {
        public static readonly Protocol SkypetokenProtocol = new Protocol("Skypetoken");

        public SkypetokenInboundPolicy(string name)
            : base(name, SkypetokenProtocol)
        {
        }

        internal override string FindArtifact(RequestState requestState)
        {
            string token = requestState.GetSkypetokenHeaderValue();
            return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        }

        internal override UnifiedIdentity Validate(string artifact, S2SAuthBuilder providers)
        {
            ISkypetokenValidator validator = providers.SkypetokenValidator
                ?? throw new InvalidOperationException("No Skypetoken provider is configured.");
            SkypetokenIdentity identity = validator.Validate(artifact);
            var skypeIdMri = new SkypeIdMri(identity.SkypeId);
            SubjectIdentity subject = identity.TenantId == null ? new SubjectIdentity(skypeIdMri) : new AadSubjectIdentity(skypeIdMri, identity.TenantId);
            return new UnifiedIdentity(subject, null);
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.Providers.S2STokens
{
    public sealed class S2STokensProviderBuilder
    {
        internal IAadMigrationSettingsProvider AadMigrationSettings { get; set; }
    }

    public static class S2STokensS2SAuthBuilderExtensions
    {
        public static IS2SAuthBuilder ConfigureS2STokensProviderBuilder(this IS2SAuthBuilder builder, Action<S2STokensProviderBuilder> configure)
        {
            configure(((S2SAuthBuilder)builder).S2STokensProviderBuilder);
            return builder;
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.Providers.S2STokens.Policies
{
    public static class S2STokensProtocols
    {
        public static readonly Protocol Pft = new Protocol("Pft");
    }

    /// <summary>
    /// Accepts the AAD token of "Authorization: Bearer": a JWT whose "aud" is one of the audiences and
    /// whose "iss" starts with the authority; the user is "orgid:" and its "oid", the tenant its "tid".
    /// </summary>
    public sealed class PrePftTokenInboundPolicy : InboundPolicy
    {
        private readonly string _authority;
        private readonly string[] _audiences;

        public PrePftTokenInboundPolicy(string name, string authority, string[] audiences)
            : base(name, S2STokensProtocols.Pft)
        {
            _authority = authority ?? string.Empty;
            _audiences = audiences ?? Array.Empty<string>();
        }

        internal override string FindArtifact(RequestState requestState)
        {
            string value = requestState.GetAuthorizationHeaderValue();
            const string Bearer = "Bearer ";
            return value != null && value.StartsWith(Bearer, StringComparison.OrdinalIgnoreCase) ? value.Substring(Bearer.Length).Trim() : null;
        }

        internal override UnifiedIdentity Validate(string artifact, S2SAuthBuilder providers)
        {
            JwtSecurityToken jwt = new JwtSecurityTokenHandler().ReadJwtToken(artifact);
            if (!jwt.Audiences.Any(a => _audiences.Contains(a, StringComparer.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("The token is for another audience.");
            }
            if (jwt.Issuer == null || !jwt.Issuer.StartsWith(_authority, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The token is from another authority.");
            }
            if (jwt.Payload.Expiration == null || DateTimeOffset.FromUnixTimeSeconds(jwt.Payload.Expiration.Value) <= DateTimeOffset.UtcNow)
            {
                throw new InvalidOperationException("The token has expired.");
            }
            string objectId = jwt.Payload.TryGetValue("oid", out object oid) ? oid as string : null;
            string tenantId = jwt.Payload.TryGetValue("tid", out object tid) ? tid as string : null;
            if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(tenantId))
            {
                throw new InvalidOperationException("The token names no user (oid) or tenant (tid).");
            }
            return new UnifiedIdentity(new AadSubjectIdentity(new SkypeIdMri("orgid:" + objectId), tenantId), null);
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.Providers.S2STokens.AadMigration.Abstractions
{
    /// <summary>Settings of moving Skypetoken users to AAD tokens.</summary>
    public interface IAadMigrationSettingsProvider
    {
        EcsSettingsOptions Options { get; }
    }
}

namespace Microsoft.IC3.Auth.Seal.Providers.S2STokens.AadMigration
{
    public static class AadMigrationS2STokensProviderBuilderExtensions
    {
        public static S2STokensProviderBuilder WithSkypeTokenToAadMigration(this S2STokensProviderBuilder builder, IAadMigrationSettingsProvider settingsProvider)
        {
            builder.AadMigrationSettings = settingsProvider;
            return builder;
        }
    }

    /// <summary>Makes the migration settings provider for the configuration service named by the options.</summary>
    public sealed class AadMigrationSettingsEcsFactory
    {
        public Task<IAadMigrationSettingsProvider> CreateAsync(EcsSettingsOptions options, EnvironmentType environment, ILoggerFactory loggerFactory)
        {
            loggerFactory.CreateLogger("AadMigration").LogInformation("AAD migration settings of {service} ({environment}): no configuration service here, migration stays off", options.ServiceName, environment);
            return Task.FromResult<IAadMigrationSettingsProvider>(new Settings(options));
        }

        private sealed class Settings : IAadMigrationSettingsProvider
        {
            public Settings(EcsSettingsOptions options)
            {
                Options = options;
            }

            public EcsSettingsOptions Options { get; }
        }
    }
}

namespace Microsoft.IC3.Auth.Seal.RemoteConfiguration.Ecs
{
    /// <summary>Names the settings read from the configuration service.</summary>
    public class EcsSettingsOptions
    {
        public string AgentName { get; set; }

        public string ClientName { get; set; }

        public string KeyName { get; set; }

        public string ServiceName { get; set; }

        public Dictionary<string, string> DefaultRequestIdentifiers { get; set; }
    }
}
