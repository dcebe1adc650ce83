/*
 * Answers two fixed endpoints ahead of the rest of the pipeline: GET or HEAD on "/" gets
 * plain-text "Trouter", and GET on "/411" gets the collected stats as indented JSON when the
 * injected predicate allows it. Every other request, including a "/411" request that fails the
 * predicate, goes on to the next middleware.
 */
using Common.Owin;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TrouterLibrary.Trouter.Services;

namespace TrouterLibrary.Trouter.Root
{
    public class RootControllerMiddleware : OwinMiddleware
    {
        private readonly Func<IOwinContext, Task<bool>> _411AuthPredicate;
        private readonly IAllStats _allStats;

        public RootControllerMiddleware(OwinMiddleware next, Func<IOwinContext, Task<bool>> infoPageAuthPredicate, IAllStats allStats)
            : base(next)
        {
            _411AuthPredicate = Throws.IfNull(infoPageAuthPredicate, nameof(infoPageAuthPredicate));
            _allStats = Throws.IfNull(allStats, nameof(allStats));
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (context.Request.Path.Value == "/"
                && (context.Request.Method == "GET" || context.Request.Method == "HEAD"))
            {
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 200;

                await context.WriteAsyncText("Trouter").ConfigureAwait(false);
                return;
            }

            // The predicate runs only after path and method match, because && short-circuits; when
            // it returns false no 401 is written here and the request passes on.
            if (context.Request.Path.Value == "/411" && context.Request.Method == "GET"
                    && await _411AuthPredicate.Invoke(context).ConfigureAwait(false))
            {
                context.Response.ContentType = "application/json";
                context.Response.StatusCode = 200;
                context.DoNotCache();

                await context.WriteAsyncText(_allStats.ToIndentedJson()).ConfigureAwait(false);
                return;
            }

            await Next.Invoke(context).ConfigureAwait(false);
        }
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// The "/411" predicate is a backend client-certificate check, with the same cache method
        /// and values as elsewhere and no logger; only its IsValid flag is used.
        /// </summary>
        public static Owin.IAppBuilder UseRootController(this Owin.IAppBuilder app, Func<X509Certificate2, Task> backendCertValidator, IAllStats allStats)
        {
            return Common.Owin.AppBuilderExtensions.UseMiddleware<RootControllerMiddleware>(app,
                new Func<IOwinContext, Task<bool>>(async context => (await Common.Owin.ClientCertificateCache.IsClientCertTrusted(context, backendCertValidator, Common.Owin.ClientCertCacheMethod.Backend, 120, 3600, null).ConfigureAwait(false)).IsValid),
                allStats);
        }
    }
}
