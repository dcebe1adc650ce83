// Stand-in for Microsoft.Owin.Cors (Katana): CorsOptions.AllowAll and IAppBuilder.UseCors, answering CORS preflights and
// marking responses as allowed for the calling origin.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    /// <summary>The CORS policy of the pipeline.</summary>
    public sealed class CorsOptions
    {
        private CorsOptions()
        {
        }

        /// <summary>Any origin, method and header, with credentials.</summary>
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        /// <summary>
        /// Adds CORS handling: a preflight (OPTIONS with Origin and Access-Control-Request-Method)
        /// is answered here with 204 and the allow headers; any other request with an Origin goes
        /// on with Access-Control-Allow-Origin set to that origin.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            return app.Use(new Func<IOwinContext, Func<Task>, Task>((context, next) =>
            {
                string origin = context.Request.Headers.Get("Origin");
                if (string.IsNullOrEmpty(origin))
                {
                    return next();
                }

                IHeaderDictionary headers = context.Response.Headers;
                headers.Set("Access-Control-Allow-Origin", origin);
                headers.Set("Access-Control-Allow-Credentials", "true");
                headers.Append("Vary", "Origin");
                string requestedMethod = context.Request.Headers.Get("Access-Control-Request-Method");
                if (context.Request.Method != "OPTIONS" || string.IsNullOrEmpty(requestedMethod))
                {
                    return next();
                }

                headers.Set("Access-Control-Allow-Methods", requestedMethod);
                string requestedHeaders = context.Request.Headers.Get("Access-Control-Request-Headers");
                if (!string.IsNullOrEmpty(requestedHeaders))
                {
                    headers.Set("Access-Control-Allow-Headers", requestedHeaders);
                }
                context.Response.StatusCode = 204;
                return Task.CompletedTask;
            }));
        }
    }
}
