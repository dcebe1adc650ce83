/*
 * Turns a marker header set by WindowsAuthOauthServerProvider into a distinct HTTP status just
 * before headers are sent. InvalidCredentials becomes 403 "Forbidden", and NotInAdminGroup becomes
 * 499 "Not admin". The callback is registered before the next middleware runs, so it applies to
 * whatever response that middleware produces.
 */
using Microsoft.Owin;
using NLog;
using System.Linq;
using System.Threading.Tasks;

namespace TeamsSbaConfig.WebServer.Authentication
{
    internal class AuthFailResponseCodeMiddleware : OwinMiddleware
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public AuthFailResponseCodeMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            // By the time this runs, the provider has already added its header. If the header
            // holds neither known reason, the status stays unchanged. The marker header is removed
            // in every case, so clients never receive it.
            context.Response.OnSendingHeaders(state => {
                var response = (OwinResponse)state;
                string[] myOauthAuthFailedValues;
                if (response.Headers.TryGetValue(WindowsAuthOauthServerProvider.MyAuthFailedHeader, out myOauthAuthFailedValues))
                {
                    if (myOauthAuthFailedValues.Contains(WindowsAuthOauthServerProvider.LogonFailReason))
                    {
                        response.StatusCode = 403;
                        response.ReasonPhrase = "Forbidden";
                    }
                    else if (myOauthAuthFailedValues.Contains(WindowsAuthOauthServerProvider.NotInAdminGroupHeaderReason))
                    {
                        response.StatusCode = 499;
                        response.ReasonPhrase = "Not admin";
                    }
                    response.Headers.Remove(WindowsAuthOauthServerProvider.MyAuthFailedHeader);
                }
            }, context.Response);

            await Next.Invoke(context);
        }
    }
}
