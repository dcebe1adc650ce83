// Stand-in for Microsoft.AspNet.WebApi.Owin (Owin.WebApiAppBuilderExtensions): adds ASP.NET Web API 2 to an OWIN pipeline.
using System;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Owin;

namespace Owin
{
    /// <summary>Adds ASP.NET Web API 2 to an OWIN pipeline.</summary>
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Serves Web API with a new <see cref="HttpServer"/> over <paramref name="configuration"/> (disposed when the
        /// host signals host.OnAppDisposing). Requests that match no route go on to the next middleware.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            var server = new HttpServer(configuration);
            if (app.Properties.TryGetValue("host.OnAppDisposing", out object value) && value is CancellationToken appDisposing && appDisposing.CanBeCanceled)
            {
                appDisposing.Register(server.Dispose);
            }
            return app.UseWebApi(server);
        }

        /// <summary>Serves Web API with <paramref name="httpServer"/> (owned by the caller). Requests that match no route go on to the next middleware.</summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpServer httpServer)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            if (httpServer == null)
            {
                throw new ArgumentNullException(nameof(httpServer));
            }
            return app.Use(typeof(HttpMessageHandlerAdapter), httpServer);
        }
    }
}
