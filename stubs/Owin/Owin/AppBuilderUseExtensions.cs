// Stand-in for the Owin package / Microsoft.Owin (AppBuilderUseExtensions): Use<T>, inline Use and Run over IOwinContext.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>Convenience ways of adding middleware to an <see cref="IAppBuilder"/>.</summary>
    public static class AppBuilderUseExtensions
    {
        /// <summary>Adds the middleware type <typeparamref name="T"/>, built with <paramref name="args"/> after the next middleware.</summary>
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            return app.Use(typeof(T), args);
        }

        /// <summary>Adds an inline middleware; it calls the second argument to go on to the next middleware.</summary>
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            return app.Use(handler, Array.Empty<object>());
        }

        /// <summary>Adds a terminal handler: the middleware after it is never called.</summary>
        public static void Run(this IAppBuilder app, Func<IOwinContext, Task> handler)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            app.Use(new Func<AppFunc, AppFunc>(next => env => handler(new OwinContext(env))));
        }
    }
}
