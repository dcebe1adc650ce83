/*
 * Middleware that stops any request whose scheme is not https (compared case-insensitively) and
 * answers with the configured status code and its text body. Https requests go on to the next
 * stage.
 */
using Microsoft.Owin;
using System;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Common.Owin
{
    public class SecureConnectionMiddleware : OwinMiddleware
    {
        private readonly HttpStatusCode _returnCode;

        public SecureConnectionMiddleware(OwinMiddleware next, HttpStatusCode returnCode) : base(next)
        {
            _returnCode = returnCode;
        }

        public override Task Invoke(IOwinContext context)
        {
            if (!context.Request.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return context.WriteAsyncStatusCode(_returnCode);
            }

            return Next.Invoke(context);
        }
    }
}
