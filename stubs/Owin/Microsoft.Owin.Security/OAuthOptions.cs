// Stand-in for Microsoft.Owin.Security.OAuth (Katana): OAuthDefaults, the options of the authorization server and of bearer
// authentication, and OAuthAuthorizationServerProvider, the base class of the app's provider.
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        /// <summary>"Bearer".</summary>
        public const string AuthenticationType = "Bearer";
    }

    /// <summary>Settings of the token endpoint (UseOAuthAuthorizationServer).</summary>
    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
        }

        /// <summary>The path that answers token requests; none when empty.</summary>
        public PathString TokenEndpointPath { get; set; }

        /// <summary>How long an access token is good for (20 minutes unless set).</summary>
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        /// <summary>The app's checks; a provider that accepts nothing when not set.</summary>
        public OAuthAuthorizationServerProvider Provider { get; set; }

        /// <summary>Issues and looks up refresh tokens; no refresh tokens when not set.</summary>
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }

        /// <summary>Whether the token endpoint answers over plain http.</summary>
        public bool AllowInsecureHttp { get; set; }

        /// <summary>Makes access tokens; when not set, the app's own format, which the app's bearer authentication reads.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    /// <summary>Settings of bearer authentication (UseOAuthBearerAuthentication).</summary>
    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
        }

        /// <summary>Reads access tokens; when not set, the app's own format, as the app's token endpoint makes them.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    /// <summary>The app's checks at the token endpoint. Each method does nothing unless overridden, which refuses the request.</summary>
    public class OAuthAuthorizationServerProvider
    {
        /// <summary>Asked first for every token request; call Validated to let the client in.</summary>
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.CompletedTask;
        }

        /// <summary>grant_type=password: check UserName and Password and call Validated with the ticket to issue.</summary>
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.CompletedTask;
        }

        /// <summary>grant_type=refresh_token: check the ticket of the refresh token and call Validated with the ticket to issue.</summary>
        public virtual Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            return Task.CompletedTask;
        }
    }
}
