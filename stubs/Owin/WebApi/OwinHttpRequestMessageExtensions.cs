// Stand-in for Microsoft.AspNet.WebApi.Owin (System.Net.Http.OwinHttpRequestMessageExtensions): the OWIN context of a Web API request.
using System.Collections.Generic;
using Microsoft.Owin;

namespace System.Net.Http
{
    /// <summary>Reaches the OWIN environment of a request that came through UseWebApi.</summary>
    public static class OwinHttpRequestMessageExtensions
    {
        internal const string EnvironmentKey = "MS_OwinEnvironment";
        internal const string ContextKey = "MS_OwinContext";

        /// <summary>The OWIN context of the request, or null when it did not come through OWIN.</summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (request.Properties.TryGetValue(ContextKey, out object value) && value is IOwinContext context)
            {
                return context;
            }
            IDictionary<string, object> environment = request.GetOwinEnvironment();
            return environment == null ? null : new OwinContext(environment);
        }

        /// <summary>The OWIN environment of the request, or null when it did not come through OWIN.</summary>
        public static IDictionary<string, object> GetOwinEnvironment(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            return request.Properties.TryGetValue(EnvironmentKey, out object value) ? value as IDictionary<string, object> : null;
        }
    }
}
