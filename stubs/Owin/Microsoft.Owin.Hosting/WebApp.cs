// Stand-in for Microsoft.Owin.Hosting.WebApp (Katana self-host): WebApp.Start serves the OWIN pipeline on Kestrel.
using System;
using System.Reflection;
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

        /// <summary>As <see cref="Start(string, Action{IAppBuilder})"/>, with a class whose <c>void Configuration(IAppBuilder)</c> builds the pipeline.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            return Start<TStartup>(new StartOptions(url));
        }

        /// <summary>As <see cref="Start(StartOptions, Action{IAppBuilder})"/>, with a class whose <c>void Configuration(IAppBuilder)</c> builds the pipeline.</summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            MethodInfo configuration = typeof(TStartup).GetMethod("Configuration", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(IAppBuilder) }, null)
                ?? throw new MissingMethodException(typeof(TStartup).FullName, "Configuration(IAppBuilder)");
            return Start(options, app =>
            {
                object instance = configuration.IsStatic ? null : Activator.CreateInstance(typeof(TStartup));
                try
                {
                    configuration.Invoke(instance, new object[] { app });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            });
        }
    }
}
