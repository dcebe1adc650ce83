// Stand-in for Microsoft.Owin.IOwinContext / OwinContext (Katana): typed access to an OWIN environment dictionary.
using System;
using System.Collections.Generic;

namespace Microsoft.Owin
{
    /// <summary>Typed access to the OWIN environment of one request.</summary>
    public interface IOwinContext
    {
        /// <summary>The OWIN environment.</summary>
        IDictionary<string, object> Environment { get; }

        /// <summary>The request side of the environment.</summary>
        IOwinRequest Request { get; }

        /// <summary>The response side of the environment.</summary>
        IOwinResponse Response { get; }

        /// <summary>Reads an environment value, or default when absent.</summary>
        T Get<T>(string key);

        /// <summary>Writes an environment value.</summary>
        IOwinContext Set<T>(string key, T value);
    }

    /// <summary>Typed access to the OWIN environment of one request.</summary>
    public class OwinContext : IOwinContext
    {
        /// <summary>Creates a context over a new, empty environment.</summary>
        public OwinContext()
            : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
            Environment["owin.RequestHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            Environment["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Creates a context over the given environment.</summary>
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        /// <inheritdoc/>
        public IDictionary<string, object> Environment { get; }

        /// <inheritdoc/>
        public IOwinRequest Request { get; }

        /// <inheritdoc/>
        public IOwinResponse Response { get; }

        /// <inheritdoc/>
        public T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out object value) && value != null ? (T)value : default;
        }

        /// <inheritdoc/>
        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }
}
