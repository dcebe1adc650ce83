// Stand-in for Microsoft.Owin.Builder.AppBuilder (Katana): records middleware and composes it into an OWIN AppFunc.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    /// <summary>
    /// Builds the OWIN pipeline. Accepted middleware: a <c>Func&lt;AppFunc, AppFunc&gt;</c>, a
    /// <c>Func&lt;IOwinContext, Func&lt;Task&gt;, Task&gt;</c>, a type deriving from <see cref="OwinMiddleware"/>
    /// (constructed as <c>(OwinMiddleware next, args...)</c>), or a type with a public constructor
    /// <c>(AppFunc next, args...)</c> and a method <c>Task Invoke(IDictionary&lt;string, object&gt;)</c>.
    /// </summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<AppFunc, AppFunc>> _middleware = new List<Func<AppFunc, AppFunc>>();
        private readonly IDictionary<string, object> _properties;

        /// <summary>Creates a builder with its own, empty properties.</summary>
        public AppBuilder()
            : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        private AppBuilder(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <inheritdoc/>
        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        /// <inheritdoc/>
        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware == null)
            {
                throw new ArgumentNullException(nameof(middleware));
            }
            _middleware.Add(ToFactory(middleware, args ?? Array.Empty<object>()));
            return this;
        }

        /// <inheritdoc/>
        public IAppBuilder New()
        {
            return new AppBuilder(_properties);
        }

        /// <summary>Composes the pipeline in registration order, ending in a handler that answers 404.</summary>
        public object Build(Type returnType)
        {
            if (returnType != null && returnType != typeof(AppFunc) && returnType != typeof(object))
            {
                throw new NotSupportedException("AppBuilder.Build only builds " + typeof(AppFunc) + ", not " + returnType + ".");
            }
            AppFunc app = NotFound;
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                app = _middleware[i](app) ?? throw new InvalidOperationException("A middleware factory returned null.");
            }
            return app;
        }

        private static Task NotFound(IDictionary<string, object> environment)
        {
            environment["owin.ResponseStatusCode"] = 404;
            return Task.CompletedTask;
        }

        private static Func<AppFunc, AppFunc> ToFactory(object middleware, object[] args)
        {
            if (middleware is Func<AppFunc, AppFunc> factory)
            {
                return factory;
            }
            if (middleware is Func<IOwinContext, Func<Task>, Task> inline)
            {
                return next => env => inline(new OwinContext(env), () => next(env));
            }
            if (middleware is Type type)
            {
                if (typeof(OwinMiddleware).IsAssignableFrom(type))
                {
                    return next =>
                    {
                        var instance = (OwinMiddleware)Create(type, Prepend(new NextAppFuncMiddleware(next), args));
                        return env => instance.Invoke(new OwinContext(env));
                    };
                }
                MethodInfo invoke = type.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(IDictionary<string, object>) }, null);
                if (invoke != null && invoke.ReturnType == typeof(Task))
                {
                    return next => (AppFunc)invoke.CreateDelegate(typeof(AppFunc), Create(type, Prepend(next, args)));
                }
            }
            throw new NotSupportedException("Middleware of type " + (middleware as Type ?? middleware.GetType()) + " is not supported by this OWIN stand-in.");
        }

        private static object[] Prepend(object first, object[] rest)
        {
            return new[] { first }.Concat(rest).ToArray();
        }

        private static object Create(Type type, object[] args)
        {
            try
            {
                return Activator.CreateInstance(type, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Presents the rest of the pipeline to an <see cref="OwinMiddleware"/> as its Next.</summary>
        private sealed class NextAppFuncMiddleware : OwinMiddleware
        {
            private readonly AppFunc _next;

            public NextAppFuncMiddleware(AppFunc next)
                : base(null)
            {
                _next = next;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _next(context.Environment);
            }
        }
    }
}
