// Stand-in for Microsoft.Owin.Security.OAuth's bearer authentication middleware (Katana): signs a request in from its
// "Authorization: Bearer" access token (RFC 6750 section 2.1).
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// Reads the bearer token of each request with the access token format; a ticket that unprotects and has not
    /// expired becomes the request's user (server.User). Without a good token the request goes on anonymous.
    /// </summary>
    internal sealed class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        private const string Scheme = "Bearer ";
        private readonly OAuthBearerAuthenticationOptions _options;
        private readonly ISecureDataFormat<AuthenticationTicket> _accessTokenFormat;

        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options, ISecureDataFormat<AuthenticationTicket> accessTokenFormat)
            : base(next)
        {
            _options = options;
            _accessTokenFormat = accessTokenFormat;
        }

        public override Task Invoke(IOwinContext context)
        {
            ClaimsIdentity identity = ReadIdentity(context.Request);
            if (identity != null)
            {
                context.Request.User = new ClaimsPrincipal(identity);
            }
            return Next.Invoke(context);
        }

        private ClaimsIdentity ReadIdentity(IOwinRequest request)
        {
            string authorization = request.Headers.Get("Authorization");
            if (authorization == null || !authorization.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string token = authorization.Substring(Scheme.Length).Trim();
            AuthenticationTicket ticket = token.Length == 0 ? null : _accessTokenFormat.Unprotect(token);
            if (ticket?.Identity == null || (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value <= DateTimeOffset.UtcNow))
            {
                return null;
            }
            ClaimsIdentity identity = ticket.Identity;
            if (string.IsNullOrEmpty(identity.AuthenticationType))
            {
                // An identity without an authentication type is not authenticated; it gets the middleware's.
                identity = new ClaimsIdentity(identity.Claims, _options.AuthenticationType, identity.NameClaimType, identity.RoleClaimType);
            }
            return identity;
        }
    }
}
