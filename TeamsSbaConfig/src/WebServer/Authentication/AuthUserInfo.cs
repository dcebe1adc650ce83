/*
 * Per-user session record kept by AuthUsersManager. It holds the Windows identity from logon,
 * which must not be null, together with the login request, tenant id and the tenant, site, Sba and
 * policy caches. WindowsAuthOauthServerProvider sets the login request, tenant id and all caches
 * to null when the same user logs on again.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;

namespace TeamsSbaConfig.WebServer.Authentication
{
    public class AuthUserInfo
    {
        /// <summary>
        /// Set only in the constructor and exposed read-only, so a different identity requires a
        /// new instance.
        /// </summary>
        private WindowsIdentity _windowsIdentity;

        public WindowsIdentity WindowsIdentity => _windowsIdentity;
        public TenantLoginRequest LoginInfo { get; set; }
        public ScriptSingleResponse<TenantInfoResponse> TenantInfoCached { get; set; }
        public string TenantId { get; set; }
        public List<TenantSitesResponse> SitesCached { get; set; }
        public List<TenantTeamsSbaResponse> SbaCached { get; set; }
        public List<TenantTeamsSbaPolicyResponse> PolicyCached { get; set; }

        public AuthUserInfo(WindowsIdentity windowsIdentity)
        {
            if (windowsIdentity == null)
            {
                throw new ArgumentNullException(nameof(windowsIdentity));
            }

            _windowsIdentity = windowsIdentity;
        }
    }
}
