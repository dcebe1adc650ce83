// Stand-in for Microsoft.Skype.Identity.Skypetoken (SkypetokenSdkConfigurationBuilder, SkypetokenValidatorBuilder,
// SkypetokenEcsConfiguration, SkypetokenEnvironment, KeyDistribution.ActiveKeysConfiguration, Abstractions.Exceptions):
// a plain sign-in stand-in. A token is a JWT (RFC 7519) whose "skypeid" claim names the user and whose optional "tid"
// claim names the tenant; a token that can't be read, has no user or is past its "exp" is refused. Signatures are not
// checked: the token service is not here.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Management.ResourceManager.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Skype.Identity.CertificateValidation;
using Microsoft.Skype.Identity.Skypetoken.Abstractions;
using Microsoft.Skype.Identity.Skypetoken.Abstractions.Exceptions;
using Microsoft.Skype.Identity.Skypetoken.KeyDistribution;

namespace Microsoft.Skype.Identity.Skypetoken.Abstractions
{
    /// <summary>The token service environment the SDK is configured for.</summary>
    public enum SkypetokenEnvironment
    {
        LocalDev,
        TestStaging,
        ProdStaging,
        Test,
        Prod,
    }

    /// <summary>The user a valid token names.</summary>
    public sealed class SkypetokenIdentity
    {
        public SkypetokenIdentity(string skypeId, string tenantId, DateTimeOffset expiresOn)
        {
            SkypeId = skypeId;
            TenantId = tenantId;
            ExpiresOn = expiresOn;
        }

        public string SkypeId { get; }

        /// <summary>Null when the token names no tenant.</summary>
        public string TenantId { get; }

        public DateTimeOffset ExpiresOn { get; }
    }

    public interface ISkypetokenValidator
    {
        /// <summary>Reads the token; throws <see cref="Exceptions.SkypetokenException"/> when it is refused.</summary>
        SkypetokenIdentity Validate(string token);
    }
}

namespace Microsoft.Skype.Identity.Skypetoken.Abstractions.Exceptions
{
    public enum SkypetokenErrorCode
    {
        InvalidFormat,
        MissingOrInvalidField,
        TokenExpired,
        KeyCertificateNotFound,
        InvalidSignature,
        SkypetokenRevoked,
        MissingRequiredScope,
        AuthenticationPolicyViolation,
        NotAllowedSkypeIdNamespace,
        NotAllowedRegion,
        InvalidAcsResource,
        InvalidMimeType,
    }

    public class SkypetokenException : Exception
    {
        public SkypetokenException(SkypetokenErrorCode errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public SkypetokenErrorCode ErrorCode { get; }
    }
}

namespace Microsoft.Skype.Identity.Skypetoken.KeyDistribution
{
    /// <summary>The signature keys the SDK starts with (as the settings give them).</summary>
    public sealed class ActiveKeysConfiguration
    {
        public ActiveKeysConfiguration(string keys, string namespaceKeyIds)
        {
            Keys = keys;
            NamespaceKeyIds = namespaceKeyIds;
        }

        public string Keys { get; }

        public string NamespaceKeyIds { get; }
    }
}

namespace Microsoft.Skype.Identity.Skypetoken
{
    public sealed class SkypetokenSdkConfiguration
    {
        internal SkypetokenSdkConfiguration(string serviceName, SkypetokenEnvironment environment, bool revocationEnabled, ActiveKeysConfiguration keys)
        {
            ServiceName = serviceName;
            Environment = environment;
            RevocationEnabled = revocationEnabled;
            Keys = keys;
        }

        public string ServiceName { get; }

        public SkypetokenEnvironment Environment { get; }

        public bool RevocationEnabled { get; }

        public ActiveKeysConfiguration Keys { get; }
    }

    public sealed class SkypetokenSdkConfigurationBuilder
    {
        private readonly string _serviceName;
        private readonly SkypetokenEnvironment _environment;
        private bool _revocationEnabled = true;
        private ActiveKeysConfiguration _keys;

        public SkypetokenSdkConfigurationBuilder(string serviceName, string serviceTreeId, Region region, SkypetokenEnvironment environment, ICertificateValidator serverCertificateValidator)
        {
            _serviceName = serviceName;
            _environment = environment;
        }

        public SkypetokenSdkConfigurationBuilder WithClientCertificate(X509Certificate2 clientCertificate)
        {
            return this;
        }

        public SkypetokenSdkConfigurationBuilder DisableRevocation()
        {
            _revocationEnabled = false;
            return this;
        }

        public SkypetokenSdkConfigurationBuilder AddSignatureValidationPublicKeys(ActiveKeysConfiguration keys)
        {
            _keys = keys;
            return this;
        }

        public SkypetokenSdkConfiguration Build()
        {
            return new SkypetokenSdkConfiguration(_serviceName, _environment, _revocationEnabled, _keys);
        }
    }

    /// <summary>Names the remote configuration of the SDK (not read here).</summary>
    public sealed class SkypetokenEcsConfiguration
    {
        public SkypetokenEcsConfiguration(string configurationName)
        {
            ConfigurationName = configurationName;
        }

        public string ConfigurationName { get; }
    }

    public sealed class SkypetokenValidatorBuilder
    {
        private readonly SkypetokenSdkConfiguration _configuration;
        private ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;

        private SkypetokenValidatorBuilder(SkypetokenSdkConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public static SkypetokenValidatorBuilder WithSdkConfiguration(SkypetokenSdkConfiguration configuration)
        {
            return new SkypetokenValidatorBuilder(configuration);
        }

        public SkypetokenValidatorBuilder WithEcsConfiguration(SkypetokenEcsConfiguration ecsConfiguration)
        {
            return this;
        }

        public SkypetokenValidatorBuilder WithLogging(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            return this;
        }

        public ISkypetokenValidator Build()
        {
            return new SkypetokenValidator(_loggerFactory.CreateLogger("Skypetoken"));
        }
    }

    internal sealed class SkypetokenValidator : ISkypetokenValidator
    {
        private readonly ILogger _logger;

        public SkypetokenValidator(ILogger logger)
        {
            _logger = logger;
        }

        public SkypetokenIdentity Validate(string token)
        {
            JwtSecurityToken jwt;
            try
            {
                jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
            }
            catch (Exception ex)
            {
                throw new SkypetokenException(SkypetokenErrorCode.InvalidFormat, "The token is not a JWT.", ex);
            }

            string skypeId = jwt.Payload.TryGetValue("skypeid", out object id) ? id as string : null;
            if (string.IsNullOrEmpty(skypeId))
            {
                throw new SkypetokenException(SkypetokenErrorCode.MissingOrInvalidField, "The token names no user (skypeid).");
            }
            if (jwt.Payload.Expiration == null)
            {
                throw new SkypetokenException(SkypetokenErrorCode.MissingOrInvalidField, "The token has no expiry (exp).");
            }
            DateTimeOffset expiresOn = DateTimeOffset.FromUnixTimeSeconds(jwt.Payload.Expiration.Value);
            if (expiresOn <= DateTimeOffset.UtcNow)
            {
                throw new SkypetokenException(SkypetokenErrorCode.TokenExpired, "The token expired at " + expiresOn.ToString("o") + ".");
            }
            string tenantId = jwt.Payload.TryGetValue("tid", out object tid) ? tid as string : null;
            _logger.LogDebug("Skypetoken of {skypeId} accepted", skypeId);
            return new SkypetokenIdentity(skypeId, string.IsNullOrEmpty(tenantId) ? null : tenantId, expiresOn);
        }
    }
}
