// Stand-in for System.Web.Http.Owin.OwinHttpRequestContext (Web API OWIN host): a Web API request context whose Principal is OWIN's server.User.
using System.Security.Principal;
using System.Web.Http.Controllers;
using Microsoft.Owin;

namespace System.Web.Http.Owin
{
    /// <summary>A Web API request context whose <see cref="Principal"/> reads and writes the OWIN request's user.</summary>
    internal sealed class OwinHttpRequestContext : HttpRequestContext
    {
        private readonly IOwinContext _context;

        public OwinHttpRequestContext(IOwinContext context)
        {
            _context = context;
        }

        public override IPrincipal Principal
        {
            get { return _context.Request.User; }
            set { _context.Request.User = value; }
        }
    }
}
