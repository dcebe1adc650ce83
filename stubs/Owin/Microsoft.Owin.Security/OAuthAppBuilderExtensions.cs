// Stand-in for Katana's Owin.OAuthAuthorizationServerExtensions / Owin.OAuthBearerAuthenticationExtensions:
// UseOAuthAuthorizationServer and UseOAuthBearerAuthentication, sharing one per-app access token format.
using System;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    /// <summary>Adds the OAuth token endpoint and bearer authentication to an OWIN pipeline.</summary>
    public static class OAuthAppBuilderExtensions
    {
        private static readonly string[] AccessTokenPurposes = { "Owin.OAuth", "AccessToken" };

        /// <summary>Adds the token endpoint; a format left unset is the app's own (see <see cref="AppBuilderDataProtectionExtensions.CreateDataProtector"/>).</summary>
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            CheckArguments(app, options);
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), options,
                options.AccessTokenFormat ?? new TicketDataFormat(app.CreateDataProtector(AccessTokenPurposes)));
        }

        /// <summary>Adds bearer authentication; without an AccessTokenFormat it reads the tokens of this app's token endpoint.</summary>
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            CheckArguments(app, options);
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), options,
                options.AccessTokenFormat ?? new TicketDataFormat(app.CreateDataProtector(AccessTokenPurposes)));
        }

        private static void CheckArguments(IAppBuilder app, AuthenticationOptions options)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (options.AuthenticationMode != AuthenticationMode.Active)
            {
                throw new NotSupportedException("This OWIN stand-in signs requests in only in AuthenticationMode.Active.");
            }
        }
    }
}
