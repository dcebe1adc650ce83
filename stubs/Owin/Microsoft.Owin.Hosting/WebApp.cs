// Stand-in for Microsoft.Owin.Hosting.WebApp (Katana self-host): WebApp.Start serves the OWIN pipeline on Kestrel.
using System;
using Owin;

namespace Microsoft.Owin.Hosting
{
    /// <summary>Starts an OWIN application on Kestrel.</summary>
    public static class WebApp
    {
        /// <summary>Serves <paramref name="startup"/> at <paramref name="url"/>; returns once listening, and throws when binding fails.</summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            return Start(new StartOptions(url), startup);
        }

        /// <summary>Serves <paramref name="startup"/> at the URLs of <paramref name="options"/>; returns once listening, and throws when binding fails.</summary>
        public static IDisposable Start(StartOptions options, Action<IAppBuilder> startup)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (startup == null)
            {
                throw new ArgumentNullException(nameof(startup));
            }
            return WebAppServer.Start(options, startup);
        }
    }
}
