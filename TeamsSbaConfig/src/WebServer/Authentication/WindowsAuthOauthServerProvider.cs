using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using NLog;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.NativeWin32;

namespace TeamsSbaConfig.WebServer.Authentication
{
    internal class WindowsAuthOauthServerProvider : OAuthAuthorizationServerProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private AuthUsersManager _authUserManager;
        /// <summary>
        /// Read once from config and passed as the logon type to every credential check.
        /// </summary>
        private static int s_logonType = AppConfig.Instance.SystemConfig.logonType;
        public const string TokenEndpointPath = "/api/oauth-token";
        public const string UsernameProperty = "as:username";
        public const string MyAuthFailedHeader = "MyOauthAuthFailed";
        public const string LogonFailReason = "InvalidCredentials";
        public const string NotInAdminGroupHeaderReason = "NotInAdminGroup";

        public WindowsAuthOauthServerProvider(AuthUsersManager authUserManager)
        {
            _authUserManager = authUserManager;
        }

        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            // Every client is accepted. A refresh request must send the same username parameter as
            // the original logon, because RefreshTokenProvider and GrantRefreshToken both key on
            // this value.
            context.OwinContext.Set(UsernameProperty, context.Parameters["username"]);
            return Task.FromResult(context.Validated());
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            if (string.IsNullOrEmpty(context.UserName) || string.IsNullOrEmpty(context.Password))
            {
                log.Warn("null/empty UserName/Password");
                context.SetError("user/password", "null/empty username/password");
                return Task.FromResult(false);
            }

            // Example: "CORP\admin1" splits into ["CORP","admin1"]. "admin1" or "a\b\c" split into
            // 1 or 3 parts and are refused.
            string[] domainAndUser = context.UserName.Split('\\');

            if (domainAndUser.Length != 2)
            {
                log.Warn("Missing domain. Set domain\\username");
                context.SetError("domain", "Missing domain. Set domain\\username");
                return Task.FromResult(false);
            }

            AuthenticationProperties properties;
            AuthenticationTicket ticket;

            try
            {
                var token = SafeTokenHandle.CreateFromLogonUser(domainAndUser[0], domainAndUser[1], context.Password, s_logonType);
                var windowsIdentity = new System.Security.Principal.WindowsIdentity(token.DangerousGetHandle());

                var windowsPrincipal = new WindowsPrincipal(windowsIdentity);

                // For a non-admin user, the token and identity are released, and the header added
                // here makes the middleware answer 499.
                if (!windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    string name = windowsIdentity.Name;
                    windowsIdentity.Dispose();
                    token.Dispose();
                    context.SetError($"User '{name}' is not a member of the local administrators group");
                    context.Response.Headers.Add(MyAuthFailedHeader, new string[] { NotInAdminGroupHeaderReason });
                    return Task.FromResult(false);
                }
                
                AuthUserInfo existingUserInfo;
                // Lookup ignores case. A returning user's new token and identity are discarded,
                // and the stored record keeps its first identity. Clearing the caches makes later
                // requests reload tenant data.
                if (_authUserManager.TryGetValue(context.UserName, out existingUserInfo))
                {
                    // This is an on-going user. Not loading a new profile. Just releasing the existing token and identity
                    // Also clear caches

                    windowsIdentity.Dispose();
                    token.Dispose();
                    existingUserInfo.LoginInfo = null;
                    existingUserInfo.TenantInfoCached = null;
                    existingUserInfo.SitesCached = null;
                    existingUserInfo.SbaCached = null;
                    existingUserInfo.PolicyCached = null;
                    existingUserInfo.TenantId = null;
                }
                else
                {
                    // This is a new user. Load their user profile

                    if (!_authUserManager.TryAddAuthUserInfo(context.UserName, new AuthUserInfo(windowsIdentity)))
                    {
                        windowsIdentity.Dispose();
                        token.Dispose();
                    }
                    else
                    {
                        string userName = domainAndUser[1];
                        // The profile is loaded only for a newly registered user, using the user
                        // part without the domain.
                        UserProfileMethods.LoadUnloadUserProfile(token, userName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the domain and user name are logged, never the password. Every exception in
                // the try block is reported with the InvalidCredentials reason, which the
                // middleware turns into 403.
                log.Warn(ex, "Failed to logon or create WindowsIdentity using '{0}', '{1}', <Password>", domainAndUser[0], domainAndUser[1]);
                context.SetError(ex.Message);
                context.Response.Headers.Add(MyAuthFailedHeader, new string[] { LogonFailReason });
                return Task.FromResult(false);
            }

            var claimsIdentity = new ClaimsIdentity(context.Options.AuthenticationType);
            claimsIdentity.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", context.UserName));
            // GrantRefreshToken later compares this stored user name with the one sent on refresh.
            properties = new AuthenticationProperties(new Dictionary<string, string> { { UsernameProperty, context.UserName } });
            ticket = new AuthenticationTicket(claimsIdentity, properties);
            context.Validated(ticket);
            return Task.FromResult(true);
        }

        public override Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            // Comparison is ordinal and case-sensitive. A ticket issued to "CORP\admin1" is
            // rejected when refreshed with "corp\admin1" or "CORP\admin2".
            string origUsername = context.Ticket.Properties.Dictionary[UsernameProperty];
            string username = context.OwinContext.Get<string>(UsernameProperty);

            if (origUsername != username)
            {
                context.Rejected();
                return Task.FromResult(false);
            }

            context.Validated(context.Ticket);
            return Task.FromResult(true);
        }
    }
}
