// Stand-in for the Owin package (IAppBuilder): the contract that startup code uses to compose the OWIN pipeline.
using System;
using System.Collections.Generic;

namespace Owin
{
    /// <summary>Composes OWIN middleware into an application delegate.</summary>
    public interface IAppBuilder
    {
        /// <summary>Values shared by the host, the builder and the middleware.</summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware (a delegate or a middleware type) with its extra constructor arguments.</summary>
        IAppBuilder Use(object middleware, params object[] args);

        /// <summary>Composes the registered middleware into a delegate of the given type.</summary>
        object Build(Type returnType);

        /// <summary>Returns an empty builder that shares <see cref="Properties"/>.</summary>
        IAppBuilder New();
    }
}
