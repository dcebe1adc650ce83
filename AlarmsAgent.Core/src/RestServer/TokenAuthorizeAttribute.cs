using System;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace AlarmsAgent.Core.RestServer
{
    /// <summary>
    /// Lets a request in when its Authorization header is "bearer" with the expected token;
    /// otherwise it gets 401. AuthorizeAttribute skips actions marked [AllowAnonymous].
    /// </summary>
    public class TokenAuthorizeAttribute : AuthorizeAttribute
    {
        private string _token;

        public TokenAuthorizeAttribute(string token)
        {
            _token = token;
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            AuthenticationHeaderValue authorization = actionContext.Request.Headers.Authorization;
            return authorization != null
                && string.Equals(authorization.Scheme, "bearer", StringComparison.OrdinalIgnoreCase)
                && string.Equals(authorization.Parameter, _token, StringComparison.Ordinal);
        }
    }
}
