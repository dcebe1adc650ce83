/*
 * Lets Web API controllers run PowerShell scripts with parameters taken from the incoming HTTP
 * request. Each public wrapper merges route values, query string values and the caller's explicit
 * parameters into one dictionary. It then calls the same-named PowerShellHost method with that
 * dictionary. A PowerShellInvokeException from the base call becomes an HttpResponseException
 * whose 503 response carries the failed script's response object, and any other exception passes
 * through unchanged. The request is used both to build the parameters and to create the error
 * response.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using TeamsSbaConfig.Model.Responses;
using System.Collections.Generic;

namespace TeamsSbaConfig.PowerShellHosting
{
    /// <summary>
    /// Adds no state of its own; the settings go straight to PowerShellHost.
    /// </summary>
    public class HttpRequestPowerShellHost : PowerShellHost
    {
        public HttpRequestPowerShellHost(PowerShellHostSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Builds a new dictionary in three layers: route values, then query string values, then
        /// scriptParams. Route and query values are both added with Add, so a query key equal to a
        /// route key throws ArgumentException under the default case-sensitive comparison. A null
        /// request skips the first two layers and a null scriptParams skips the last, so both null
        /// gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, object> AddHttpRequestPowershellParameters(HttpRequestMessage request, Dictionary<string, object> scriptParams)
        {
            var combinedScriptParameters = new Dictionary<string, object>();

            if (request != null)
            {
                // Add the values specified in the 'routed path'
                foreach (var routeDataValue in request.GetRouteData().Values)
                {
                    combinedScriptParameters.Add(routeDataValue.Key, routeDataValue.Value);
                }

                // Get the query string parameters from the 'query string'
                var qscollection = request.RequestUri.ParseQueryString();
                // ParseQueryString decodes the query into a NameValueCollection in which a
                // repeated key holds several values.
                foreach (string name in qscollection.AllKeys)
                {
                    var values = qscollection.GetValues(name);
                    object value;
                    // Picks a value by how many values the key has. For ?name=a&name=b&force= the
                    // result is name -> string[] {"a","b"} and force -> true, so an empty
                    // parameter acts like a switch.
                    switch (values.Length)
                    {
                        // A key with no values maps to null.
                        case 0:
                            value = null;
                            break;
                        case 1:
                            var qsValue = values[0];
                            if (string.IsNullOrEmpty(qsValue))
                            {
                                // treat an empty query string parameter as a switch 
                                value = true;
                            }
                            else
                            {
                                value = qsValue;
                            }
                            break;
                        // Two or more values pass through as the string array itself.
                        default:
                            value = values;
                            break;
                    }

                    combinedScriptParameters.Add(name, value);
                }   
            }

            // Copy over the script parameters
            // NOTE: overrides anything specified in the query string
            if (scriptParams != null)
            {
                foreach (var kvp in scriptParams)
                {
                    // The indexer, unlike Add, replaces an existing key, which is how explicit
                    // parameters override request values of the same name.
                    combinedScriptParameters[kvp.Key] = kvp.Value;
                }
            }

            return combinedScriptParameters;
        }


        private static HttpResponseException ConvertToHttpResponseException(HttpRequestMessage request, PowerShellInvokeException pie)
        {
            // Every script invocation failure maps to status 503, and the body is the
            // ScriptResponseBase attached to the exception.
            return new HttpResponseException(request.CreateResponse(HttpStatusCode.ServiceUnavailable, pie.Response));
        }


        #region Wrappers for PowerShellHost method calls

        /// <summary>
        /// Each wrapper below follows this pattern. Merging runs before the try, so merge errors
        /// such as a duplicate key escape as they are. Only PowerShellInvokeException from the
        /// awaited base call is converted.
        /// </summary>
        public async Task<ScriptResponseProperties> GetScriptResponseProperties(HttpRequestMessage request, string scriptName, Dictionary<string, object> scriptParams = null)
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptResponseProperties(scriptName, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                // Throwing HttpResponseException makes Web API return the attached 503 response as
                // is.
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptResponseNoResult> GetScriptResponseNoResult(HttpRequestMessage request, string scriptName, Dictionary<string, object> scriptParams = null)
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptResponseNoResult(scriptName, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptResponsePrimitiveOrString<T>> GetScriptPrimitiveOrString<T>(HttpRequestMessage request, string scriptName, Dictionary<string, object> scriptParams = null)
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptPrimitiveOrString<T>(scriptName, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptSingleResponse<T>> GetScriptSingleResponse<T>(HttpRequestMessage request, string scriptName, Dictionary<string, object> scriptParams = null) where T : new()
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptSingleResponse<T>(scriptName, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptMultiResponse<T>> GetScriptMultiResponse<T>(HttpRequestMessage request, string scriptName, Dictionary<string, object> scriptParams = null) where T : new()
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptMultiResponse<T>(scriptName, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        /// <summary>
        /// The report argument is forwarded unchanged to the base method; only scriptParams is
        /// merged with the request values.
        /// </summary>
        public async Task<ScriptResponseWithReport> GetScriptResponseWithReport(HttpRequestMessage request, string scriptName, string report, Dictionary<string, object> scriptParams = null)
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptResponseWithReport(scriptName, report, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptResponseNoResultWithReport> GetScriptResponseNoResultWithReport(HttpRequestMessage request, string scriptName, string report, Dictionary<string, object> scriptParams = null)
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptResponseNoResultWithReport(scriptName, report, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptSingleResponseWithReport<T>> GetScriptSingleResponseWithReport<T>(HttpRequestMessage request, string scriptName, string report, Dictionary<string, object> scriptParams = null) where T : new()
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptSingleResponseWithReport<T>(scriptName, report, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        public async Task<ScriptMultiResponseWithReport<T>> GetScriptMultiResponseWithReport<T>(HttpRequestMessage request, string scriptName, string report, Dictionary<string, object> scriptParams = null) where T : new()
        {
            var combinedScriptParameters = AddHttpRequestPowershellParameters(request, scriptParams);

            try
            {
                return await base.GetScriptMultiResponseWithReport<T>(scriptName, report, combinedScriptParameters);
            }
            catch (PowerShellInvokeException pie)
            {
                throw ConvertToHttpResponseException(request, pie);
            }
        }

        #endregion
    }
}
