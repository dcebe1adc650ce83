/*
 * Runs the SBA list wrapper script on the shared runspace pool and returns its result properties,
 * always marked with a success code.
 */
using System;
using System.Threading.Tasks;
using MainAgent.Model;

namespace MainAgent.PowerShellLayer
{
    public class LyncSbaList : PowerShellAccess
    {
        public async Task<ScriptResponseProperties> GetSbaList()
        {
            var result = await RunScript(@".\Get-SbaList-Wrapper.ps1", true);
            result.ErrorResult = ErrorCodes.Success;
            return result;
        }
    }
}
