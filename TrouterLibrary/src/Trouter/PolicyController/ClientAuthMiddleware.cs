/*
 * Attaches a client identity to each incoming OWIN request for later middleware to read, without
 * ending the pipeline: Next always runs, whether or not authentication succeeds. A few fixed paths
 * skip authentication entirely. Otherwise the authentication service is asked first, and any
 * non-null result it returns decides the outcome; a failed result carrying a claims challenge also
 * registers a callback that turns the response into a 401 with a WWW-Authenticate header. Only
 * when the service returns null is a client certificate checked, and only on the configured mTLS
 * port. ClientIdentity carries either a certificate common name or a Skype MRI with an optional
 * tenant.
 */
using Common.Owin;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.IC3.Auth.Seal.Core.Exceptions;
using Microsoft.IC3.Auth.Seal.Core.Identity;
using Microsoft.IC3.Auth.Seal.Providers.Skypetoken;
using Microsoft.IC3.ServiceShared.IdentityTypes.Mri.User;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Time;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.PolicyController.Authentication;

namespace TrouterLibrary.Trouter.PolicyController
{
    public class ClientAuthMiddleware : OwinMiddleware
    {
        private const string NoMetricDimensionValue = "n/a";
        private readonly Func<X509Certificate2, Task> _trustedCertValidator;
        private readonly IOptionsMonitor<ITrouterConfiguration> _configuration;
        private readonly ILogger _logger;
        private readonly IAuthenticationService<IOwinContext> _authenticationService;

        public ClientAuthMiddleware(OwinMiddleware next, Func<X509Certificate2, Task> trustedCertValidator, IOptionsMonitor<ITrouterConfiguration> configuration, ILoggerFactory loggerFactory,
            IAuthenticationService<IOwinContext> authenticationService)
            : base(next)
        {
            _trustedCertValidator = Throws.IfNull(trustedCertValidator, nameof(trustedCertValidator));
            _configuration = Throws.IfNull(configuration, nameof(configuration));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(nameof(ClientAuthMiddleware));
            _authenticationService = Throws.IfNull(authenticationService, nameof(authenticationService));
        }

        /// <summary>
        /// A failed authentication only leaves the context without an identity; rejecting such
        /// requests is left to the middleware further down, apart from the claims-challenge
        /// callback that rewrites the status.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {
            if (!SkipAuthentication(context.Request))
            {
                await TryAuthenticateRequest(context).ConfigureAwait(false);
            }
            await Next.Invoke(context).ConfigureAwait(false);
        }

        private bool SkipAuthentication(IOwinRequest owinRequest)
        {
            // For commands coming from services as well as legacy unauthenticated sockets
            // we do not need an access token.

            var path = string.Empty;
            // If reading Path.Value throws ArgumentException, path stays empty, which matches none
            // of the skip rules below, so the request is still authenticated.
            try
            {
                path = owinRequest.Path.Value;
            }
            catch (ArgumentException ex)
            {
                _logger.LogDebug(ex, "owin.RequestPath is " + owinRequest.Get<string>("owin.RequestPath"));
            }

            // The first two rules are case-insensitive prefix checks, so "/411" also skips
            // "/411/anything"; the root rule needs an exact "/".
            return path.StartsWith("/-websocket-tunnel-/v1", StringComparison.OrdinalIgnoreCase) // WebSocket tunnel through a redverse connect service.
                || path.StartsWith("/411", StringComparison.OrdinalIgnoreCase) // this endpoint will handle the detailed auth checks internally
                || path.Equals("/", StringComparison.OrdinalIgnoreCase);
        }

        private async Task TryAuthenticateRequest(IOwinContext context)
        {
            IClientIdentity tokenIdentity = await Authenticate(context).ConfigureAwait(false);

            // A null identity leaves the context as it was rather than storing null.
            if (tokenIdentity != null)
            {
                context.SetClientIdentity(tokenIdentity);
            }
        }

        private async Task<IClientIdentity> Authenticate(IOwinContext context)
        {
            // Elapsed time is reported only on the mTLS and not-found paths below; when the
            // service returns a result, no metric is sent from this method.
            var stopWatch = PerfStopwatch.StartNew();

            ValidationResult result = await _authenticationService.AuthenticateAsync(context).ConfigureAwait(false);

            if (result != null)
            {
                // Matches only a failed result whose Error is a claims-challenge exception; other
                // failures take the plain null return below.
                if (result is { IsSuccess: false, Error: ArtifactValidationRequiringClaimsChallengeException exception })
                {
                    // No identity is returned here; the 401 and the challenge header are applied
                    // later, when response headers are sent.
                    HandleClaimsChallenge(exception.ClaimsChallengeWwwAuthenticateHeader, context);
                    return null;
                }

                if (!result.IsSuccess)
                {
                    return null;
                }

                return _authenticationService.RetrieveClientIdentity(result);
            }

            // Reached only when the service returned no result at all, so mTLS is a fallback and
            // never overrides a service decision.
            AppIdentity appIdentity = await MtlsAuthorizedAsync(context).ConfigureAwait(false);
            if (appIdentity is not null)
            {
                SendClientAuthenticationResultMetric(stopWatch.ElapsedMilliseconds, "ok", "Trouter_Mtls", NoMetricDimensionValue);
                // The identity is built from the certificate's partner id and marked as not
                // enforcing CAE.
                return new ClientIdentity(appIdentity.PartnerId, enforceCae: false);
            }

            SendClientAuthenticationResultMetric(stopWatch.ElapsedMilliseconds, "notFound", NoMetricDimensionValue, NoMetricDimensionValue);
            return null;
        }

        /// <summary>
        /// Temporarily adding mtls authentication which is anyway only done on a specific port.
        /// </summary>
        private async Task<AppIdentity> MtlsAuthorizedAsync(IOwinContext context)
        {
            // A missing local port counts as 80, so with PortMtls set to 443 such a request skips
            // the certificate check and this method returns null.
            if ((context.Request.LocalPort ?? 80) == _configuration.CurrentValue.PortMtls)
            {
                CertificateValidationResult certificateValidationResult = await ClientCertificateCache.IsClientCertTrusted(context, _trustedCertValidator, ClientCertCacheMethod.Mtls,
                    120,
                    3600,
                    _logger).ConfigureAwait(false);

                if (certificateValidationResult.IsValid)
                {
                    return new AppIdentity(certificateValidationResult.CName, certificateValidationResult.CName);
                }

                // An untrusted certificate is only logged; the method falls through and returns
                // null, and the caller then records "notFound".
                _logger.LogWarning("Application identity not validated: \"" + certificateValidationResult.ErrorMsg + "\"");
            }
            return null;
        }

        private void SendClientAuthenticationResultMetric(long latency, string result, string protocol, string error)
        {
            // A null protocol is reported as "n/a" so the metric dimension is never empty.
            _authenticationService.RecordAuthenticationMetric(latency, result, protocol ?? NoMetricDimensionValue, error, nameof(ClientAuthMiddleware));
        }

        private static void HandleClaimsChallenge(string claimsChallenge, IOwinContext context)
        {
            // The callback runs just before headers go out, so its 401 replaces whatever status a
            // later middleware set; the response and challenge are passed in as the state tuple
            // and unpacked there.
            context.Response.OnSendingHeaders(
                state =>
                {
                    (IOwinResponse response, var challengeHeader) = ((IOwinResponse, string))state;

                    response.StatusCode = 401;
                    // If there was a claims challenge, we should also expose the WWW-Authenticate header
                    var responseHeaders = response.Headers;
                    // Any existing WWW-Authenticate header is removed first, so the response ends
                    // up with only this challenge.
                    if (responseHeaders.TryGetValue("WWW-Authenticate", out _))
                    {
                        responseHeaders.Remove("WWW-Authenticate");
                    }
                    responseHeaders.Append("WWW-Authenticate", challengeHeader);

                    // Each existing Access-Control-Expose-Headers value is split on commas; for
                    // "Content-Type,WWW-Authenticate" the header is already exposed and nothing is
                    // appended.
                    if (!responseHeaders.TryGetValue("Access-Control-Expose-Headers", out var acehs) ||
                        !acehs.SelectMany(x => x.Split(',')).Any(hv => string.Equals(hv, "WWW-Authenticate", StringComparison.OrdinalIgnoreCase)))
                    {
                        responseHeaders.Append("Access-Control-Expose-Headers", "WWW-Authenticate");
                    }
                },
                (context.Response, claimsChallenge));
        }
    }

    /// <summary>
    /// Each constructor fills one kind of identity and leaves the other null: a non-empty common
    /// name, or a non-null MRI with an optional tenant.
    /// </summary>
    public class ClientIdentity : IClientIdentity
    {
        public ClientIdentity(string clientCommonName, bool enforceCae)
        {
            ClientCommonName = Throws.IfNullOrEmpty(clientCommonName, nameof(clientCommonName));
            EnforceCae = enforceCae;
        }

        public ClientIdentity(ISkypeIdMri skypeIdMri, Microsoft.IC3.ServiceShared.IdentityTypes.Aad.TenantId? tenantId, bool enforceCae)
        {
            SkypeIdMri = Throws.IfNull(skypeIdMri, nameof(skypeIdMri));
            TenantId = tenantId;
            EnforceCae = enforceCae;
        }

        public string ClientCommonName { get; }

        public Microsoft.IC3.ServiceShared.IdentityTypes.Aad.TenantId? TenantId { get; }

        public ISkypeIdMri SkypeIdMri { get; }

        public bool EnforceCae { get; }
    }
}
