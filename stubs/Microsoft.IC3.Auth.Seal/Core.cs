// Stand-in for Microsoft.IC3.Auth.Seal.Core (RequestState, ValidationResult, Protocol, InstanceIdentification, the
// identities, exceptions and IS2SAuth): the request a sign-in check reads, and its result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.ResourceManager.Abstractions;
using Microsoft.IC3.Auth.Seal.Core.Exceptions;
using Microsoft.IC3.Auth.Seal.Core.Identity;
using Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User;

namespace Microsoft.IC3.Auth.Seal.Core
{
    /// <summary>What a sign-in check reads of a request: method, URI, headers and the caller's address.</summary>
    public sealed class RequestState
    {
        private readonly Dictionary<string, List<string>> _headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public string HttpMethod { get; set; }

        public Uri RequestUri { get; set; }

        public IPAddress ClientIPAddress { get; set; }

        public void AddRequestHeader(string name, string value)
        {
            if (!_headers.TryGetValue(name, out List<string> values))
            {
                _headers[name] = values = new List<string>();
            }
            values.Add(value);
        }

        /// <summary>The first value of the header; null when the request has none.</summary>
        public string GetRequestHeaderValue(string name)
        {
            return _headers.TryGetValue(name, out List<string> values) ? values.FirstOrDefault() : null;
        }

        public string GetAuthorizationHeaderValue()
        {
            return GetRequestHeaderValue("Authorization");
        }

        public string GetSkypetokenHeaderValue()
        {
            return GetRequestHeaderValue("X-Skypetoken");
        }
    }

    /// <summary>The kind of credential a policy accepts.</summary>
    public sealed class Protocol : IEquatable<Protocol>
    {
        public static readonly Protocol None = new Protocol(string.Empty);

        public Protocol(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string Name { get; }

        public bool Equals(Protocol other)
        {
            return other != null && other.Name == Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Protocol);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class ValidationResult
    {
        private ValidationResult(bool isSuccess, Protocol protocol, UnifiedIdentity identity, SealException error)
        {
            IsSuccess = isSuccess;
            Protocol = protocol;
            Identity = identity;
            Error = error;
        }

        public bool IsSuccess { get; }

        public Protocol Protocol { get; }

        /// <summary>Null unless the result is a failure.</summary>
        public SealException Error { get; }

        internal UnifiedIdentity Identity { get; }

        public static ValidationResult Success(Protocol protocol, UnifiedIdentity identity)
        {
            return new ValidationResult(true, protocol, identity ?? throw new ArgumentNullException(nameof(identity)), null);
        }

        public static ValidationResult Fail(SealException error)
        {
            Protocol protocol = (error as ArtifactValidationException)?.InboundPolicy?.Protocol ?? Protocol.None;
            return new ValidationResult(false, protocol, null, error ?? throw new ArgumentNullException(nameof(error)));
        }
    }

    /// <summary>Who is running the service that checks the requests.</summary>
    public sealed class InstanceIdentification
    {
        public InstanceIdentification(string serviceName, string serviceTreeId, Region instanceRegion, string serviceInstanceId, string deploymentName, string roleInstanceId)
        {
            ServiceName = serviceName;
            ServiceTreeId = serviceTreeId;
            InstanceRegion = instanceRegion;
            ServiceInstanceId = serviceInstanceId;
            DeploymentName = deploymentName;
            RoleInstanceId = roleInstanceId;
        }

        public string ServiceName { get; }

        public string ServiceTreeId { get; }

        public Region InstanceRegion { get; }

        public string ServiceInstanceId { get; }

        public string DeploymentName { get; }

        public string RoleInstanceId { get; }
    }
}

namespace Microsoft.IC3.Auth.Seal.Core.Identity
{
    /// <summary>The user a credential names.</summary>
    public class SubjectIdentity
    {
        public SubjectIdentity(ISkypeIdMri skypeIdMri)
        {
            SkypeIdMri = skypeIdMri ?? throw new ArgumentNullException(nameof(skypeIdMri));
        }

        public ISkypeIdMri SkypeIdMri { get; }
    }

    /// <summary>A user of an AAD tenant.</summary>
    public sealed class AadSubjectIdentity : SubjectIdentity
    {
        public AadSubjectIdentity(ISkypeIdMri skypeIdMri, string tenantId)
            : base(skypeIdMri)
        {
            TenantId = tenantId;
        }

        public string TenantId { get; }
    }

    /// <summary>The calling application (service).</summary>
    public sealed class AppIdentity
    {
        public AppIdentity(string appId, string partnerId)
        {
            AppId = appId;
            PartnerId = partnerId;
        }

        public string AppId { get; }

        public string PartnerId { get; }
    }

    /// <summary>The identities a validated request carries: the user, and the application when a service calls.</summary>
    public sealed class UnifiedIdentity
    {
        public UnifiedIdentity(SubjectIdentity subject, AppIdentity application)
        {
            Subject = subject;
            Application = application;
        }

        public SubjectIdentity Subject { get; }

        /// <summary>Null when a user calls.</summary>
        public AppIdentity Application { get; }
    }
}

namespace Microsoft.IC3.Auth.Seal.Core.Exceptions
{
    using Microsoft.IC3.Auth.Seal.Core.Abstractions;

    public class SealException : Exception
    {
        public SealException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>The credential a policy found was refused.</summary>
    public class ArtifactValidationException : SealException
    {
        public ArtifactValidationException(string message, IInboundPolicy inboundPolicy, Exception innerException = null)
            : base(message, innerException)
        {
            InboundPolicy = inboundPolicy;
        }

        public IInboundPolicy InboundPolicy { get; }
    }

    /// <summary>The credential was refused and the caller must come back with the claims of the challenge.</summary>
    public class ArtifactValidationRequiringClaimsChallengeException : ArtifactValidationException
    {
        public ArtifactValidationRequiringClaimsChallengeException(string message, IInboundPolicy inboundPolicy, string claimsChallengeWwwAuthenticateHeader)
            : base(message, inboundPolicy)
        {
            ClaimsChallengeWwwAuthenticateHeader = claimsChallengeWwwAuthenticateHeader;
        }

        public string ClaimsChallengeWwwAuthenticateHeader { get; }
    }
}

namespace Microsoft.IC3.Auth.Seal.Core.Abstractions
{
    using Microsoft.IC3.Auth.Seal.Core;

    /// <summary>A kind of credential the service accepts, by name.</summary>
    public interface IInboundPolicy
    {
        string Name { get; }

        Protocol Protocol { get; }
    }

    /// <summary>Checks the credentials of requests against the configured inbound policies.</summary>
    public interface IS2SAuth
    {
        /// <summary>
        /// The result of the first policy whose credential the request carries; throws
        /// <see cref="Exceptions.ArtifactValidationException"/> when that credential is refused and
        /// <see cref="Exceptions.SealException"/> when no policy finds one.
        /// </summary>
        Task<ValidationResult> ValidateAsync(RequestState requestState, CancellationToken cancellationToken = default);

        UnifiedIdentity RetrieveUnifiedIdentity(ValidationResult validationResult);
    }

    public interface IS2SAuthBuilder
    {
        IS2SAuthBuilder WithInboundPolicy(IInboundPolicy inboundPolicy);
    }
}
