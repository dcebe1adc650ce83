/*
 * Checks OAuth password logins against Windows accounts and issues tickets only to members of the
 * local Administrators group. ValidateClientAuthentication accepts every client and stores the
 * posted user name in the OWIN context. GrantResourceOwnerCredentials logs the user on, checks the
 * group, caches the Windows identity in AuthUsersManager and builds a ticket carrying the user
 * name. GrantRefreshToken lets a refresh through only when the requesting user name equals the one
 * recorded in the ticket.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using MainAgent.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using NLog;
using TeamsSbaConfig.NativeWin32;
using TeamsSbaConfig.WebServer.Authentication;

namespace MainAgent.WebServerForAgents.Authentication
{
    /// <summary>
    /// logic for validating credentials
    /// dll for server-side authentication: Microsoft.Owin.Security.OAuth
    /// </summary>
    class WindowsAuthOauthServerProvider : OAuthAuthorizationServerProvider
    {
        public const string TokenEndpointPath = "/api/oauth-token";
        public const string UsernameProperty = "as:username";

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private AuthUsersManager _authUserManager;

        public WindowsAuthOauthServerProvider(AuthUsersManager authUserManager)
        {
            _authUserManager = authUserManager;
        }

        /// <summary>
        /// Performs no client check; its only effect is storing the request's username parameter in
        /// the OWIN context, where RefreshTokenProvider and GrantRefreshToken read it.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            //make username available to the GrantRefreshToken callback
            context.OwinContext.Set(UsernameProperty, context.Parameters["username"]);
            return Task.FromResult(context.Validated());
        }

        /// <summary>
        /// Grant access
        /// </summary>
        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            if (String.IsNullOrEmpty(context.UserName) || String.IsNullOrEmpty(context.Password))
            {
                log.Warn("null/empty UserName/Password");
                context.SetError("user/password", "null/empty username/password");
                return Task.FromResult(false);
            }

            string[] splitted = context.UserName.Split('\\');
            if (splitted.Length != 2)
            {
                log.Warn("Missing domain. Set domain\\username");
                context.SetError("domain", "Missing domain. Set domain\\username");
                return Task.FromResult(false);
            }

            try
            {
                // Any failure during logon or identity creation lands in the catch below and is
                // reported as a wrong user name or password.
                SafeTokenHandle safeTokenHandle = SafeTokenHandle.CreateFromLogonUser(splitted[0], splitted[1], context.Password);
                WindowsIdentity viewsrvIdentity = new WindowsIdentity(safeTokenHandle.DangerousGetHandle());
                WindowsPrincipal viewsrvPrincipal = new WindowsPrincipal(viewsrvIdentity);

                //verify user is in group
                if (!viewsrvPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    // The name is read before the identity is disposed, so it can still go into
                    // the error and the log.
                    string viewsrvIdentityName = viewsrvIdentity.Name;
                    viewsrvIdentity.Dispose();
                    safeTokenHandle.Dispose();
                    context.SetError($"User '{viewsrvIdentityName}' is not a member of the local administrators group");
                    log.Warn("User '{0}' is not a member of the local administrators group", viewsrvIdentityName);
                    return Task.FromResult(false);
                }

                AuthUserInfo adAuthenticatedUserInfo;
                // AuthUsersManager holds one Windows identity per user name. When one is already
                // cached, the new logon's identity and token are disposed. A newly added identity
                // is kept undisposed, so they are disposed here only if the add fails.
                if (_authUserManager.TryGetValue(context.UserName, out adAuthenticatedUserInfo))
                {
                    //found a user in the dictionary. Dispose the one from LogonUser
                    viewsrvIdentity.Dispose();
                    safeTokenHandle.Dispose();
                }
                else
                {
                    //didn't find - add and don't dispose
                    if (!_authUserManager.TryAddAuthUserInfo(context.UserName, new AuthUserInfo(viewsrvIdentity)))
                    {
                        //if failed to add - dispose
                        viewsrvIdentity.Dispose();
                        safeTokenHandle.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to logon or create WindowsIdentity using '{0}', '{1}', <Password>", splitted[0], splitted[1]);
                context.SetError("The user name or password is incorrect.");
                return Task.FromResult(false);
            }

            // The user name goes into both a name claim and the UsernameProperty entry;
            // RefreshTokenProvider copies that entry into refresh tickets, and GrantRefreshToken
            // compares it.
            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            identity.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", context.UserName));
            var props = new AuthenticationProperties(new Dictionary<string, string>
                {
                    { UsernameProperty, context.UserName }
                });
            var ticket = new AuthenticationTicket(identity, props);
            context.Validated(ticket);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Created new access token
        /// </summary>
        public override Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            // The indexer expects the ticket to carry the user name entry, as tickets from
            // GrantResourceOwnerCredentials do. A refresh requested under a different user name
            // from the original login is rejected.
            var originalClient = context.Ticket.Properties.Dictionary[UsernameProperty];
            var currentClient = context.OwinContext.Get<string>(UsernameProperty);

            if (originalClient != currentClient)
            {
                context.Rejected();
                return Task.FromResult(false);
            }

            context.Validated(context.Ticket);

            return Task.FromResult(true);
        }
    }
}
