/*
 * Adds a Task-based way to run a PowerShell pipeline by wrapping BeginInvoke and EndInvoke with
 * TaskFactory.FromAsync. Also defines the exception that carries a script's response object when
 * invocation fails.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using TeamsSbaConfig.Model.Responses;
using System.Threading.Tasks;
using System.Net.Http;
using NLog;
using TeamsSbaConfig.Config;

namespace TeamsSbaConfig.PowerShellHosting
{
    public static class PowerShellExtensions
    {
        public static Task<PSDataCollection<PSObject>> InvokeAsync(this PowerShell powerShell)
        {
            // Runs with no pipeline input and default invocation settings; the object type
            // argument only types the input collection, which is null here.
            return InvokeAsync<object>(powerShell, input: null, settings: null);
        }

        public static Task<PSDataCollection<PSObject>> InvokeAsync<T>(this PowerShell powerShell, PSDataCollection<T> input, PSInvocationSettings settings)
        {
            return Task<PSDataCollection<PSObject>>.Factory.FromAsync(powerShell.BeginInvoke<T>, powerShell.EndInvoke, input, settings, null);
        }
    }

    /// <summary>
    /// Its only payload is the response object; no message is set, so Message is the default
    /// exception text.
    /// </summary>
    class PowerShellInvokeException :  Exception
    {
        private ScriptResponseBase _response;
        public ScriptResponseBase Response
        {
            get { return _response; }
        }

        public PowerShellInvokeException(ScriptResponseBase response)
        {
            _response = response;
        }
    }
}
