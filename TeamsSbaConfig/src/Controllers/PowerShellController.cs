using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Filters;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.PowerShellHosting;
using System.Threading.Tasks;
using NLog;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// Base class for all controllers using PowerShell
    /// </summary>
    public class PowerShellController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        // The PowerShell host
        protected HttpRequestPowerShellHost _psHttpHost;

        /// <summary>
        /// Constructor
        /// </summary>
        public PowerShellController(PowerShellHostSettings settings)
        {
            // Each controller instance owns its own host, built from the injected settings.
            _psHttpHost = new HttpRequestPowerShellHost(settings);
        }

        /// <summary>
        /// Call a .ps1 script and returns model with result and/or error
        /// </summary>
        protected Task<ScriptResponseProperties> GetScriptResponseProperties(string scriptName, Dictionary<string, object> scriptParams = null)
        {
            // The current request is passed on so that the host can build its response from it.
            return _psHttpHost.GetScriptResponseProperties(Request, scriptName, scriptParams);
        }

        /// <summary>
        /// Call a .ps1 script and returns model with error
        /// </summary>
        protected Task<ScriptResponseNoResult> GetScriptResponseNoResult(string scriptName, Dictionary<string, object> scriptParams = null)
        {
            // The host receives the same request object as the other wrappers.
            return _psHttpHost.GetScriptResponseNoResult(Request,scriptName, scriptParams);
        }

        /// <summary>
        /// Call a PowerShell script reading its return value into T and returning it in model property Result.
        /// </summary>
        protected Task<ScriptResponsePrimitiveOrString<T>> GetScriptPrimitiveOrString<T>(string scriptName, Dictionary<string, object> scriptParams = null)
        {
            return _psHttpHost.GetScriptPrimitiveOrString<T>(Request, scriptName, scriptParams);
        }
        /// <summary>
        /// Call a PowerShell script reading its return value into T and returning it in model property Result.
        /// </summary>
        protected Task<ScriptSingleResponse<T>> GetScriptSingleResponse<T>(string scriptName, Dictionary<string, object> scriptParams = null) where T : new()
        {
            return _psHttpHost.GetScriptSingleResponse<T>(Request, scriptName, scriptParams);
        }
        /// <summary>
        /// Call a PowerShell script reading zero or more instances of its return type into T and returning it as an Array in model property Result.
        /// </summary>
        protected Task<ScriptMultiResponse<T>> GetScriptMultiResponse<T>(string scriptName, Dictionary<string, object> scriptParams = null) where T : new()
        {
            return _psHttpHost.GetScriptMultiResponse<T>(Request, scriptName, scriptParams);
        }

        /// <summary>
        /// Call a .ps1 script and returns model with error. Call OWIN filter to take a copy of the request and response.
        /// </summary>
        protected Task<ScriptResponseWithReport> GetScriptResponseWithReport(string scriptName, string report, Dictionary<string, object> scriptParams = null)
        {
            // The report text goes to the host together with the request, for the copy of the
            // request and response.
            return _psHttpHost.GetScriptResponseWithReport(Request, scriptName, report, scriptParams);
        }

        /// <summary>
        /// Call a .ps1 script and returns model with error. Call OWIN filter to take a copy of the request and response.
        /// </summary>
        protected Task<ScriptResponseNoResultWithReport> GetScriptResponseNoResultWithReport(string scriptName, string report, Dictionary<string, object> scriptParams = null)
        {
            return _psHttpHost.GetScriptResponseNoResultWithReport(Request, scriptName, report, scriptParams);
        }

        /// <summary>
        /// Call a PowerShell script reading its return value into T and returning it in model property Result.
        /// Call OWIN filter to take a copy of the request and response.
        /// </summary>
        protected Task<ScriptSingleResponseWithReport<T>> GetScriptSingleResponseWithReport<T>(string scriptName, string report, Dictionary<string, object> scriptParams = null) where T : new()
        {
            return _psHttpHost.GetScriptSingleResponseWithReport<T>(Request, scriptName, report, scriptParams);
        }

        /// <summary>
        /// Call a PowerShell script reading zero or more instances of its return type into T and returning it as an Array in model property Result.
        /// Call OWIN filter to take a copy of the request and response.
        /// </summary>
        protected Task<ScriptMultiResponseWithReport<T>> GetScriptMultiResponseWithReport<T>(string scriptName, string report, Dictionary<string, object> scriptParams = null) where T : new()
        {
            return _psHttpHost.GetScriptMultiResponseWithReport<T>(Request, scriptName, report, scriptParams);
        }
    }
}
