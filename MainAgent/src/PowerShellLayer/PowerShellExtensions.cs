/*
 * Adapts PowerShell's BeginInvoke/EndInvoke pair into an awaitable task via
 * Task.Factory.FromAsync. The parameterless overload passes null input and null settings, so the
 * script runs with no pipeline input and default invocation settings.
 */
using System.Management.Automation;
using System.Threading.Tasks;

namespace MainAgent.PowerShellLayer
{
    public static class PowerShellExtensions
    {
        public static Task<PSDataCollection<PSObject>> InvokeAsync(this PowerShell powerShell)
        {
            return powerShell.InvokeAsync<object>(null, null);
        }

        public static Task<PSDataCollection<PSObject>> InvokeAsync<T>(this PowerShell powerShell, PSDataCollection<T> input, PSInvocationSettings settings)
        {
            return Task<PSDataCollection<PSObject>>.Factory.FromAsync(
                (inputParam, settingsParam, callback, state) => powerShell.BeginInvoke(inputParam, settingsParam, callback, state),
                asyncResult => powerShell.EndInvoke(asyncResult),
                input,
                settings,
                null);
        }
    }
}
