using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Starts command line tools (scwcmd, netsh, msiexec, batch files) under the account this service
    /// runs as.
    /// </summary>
    internal static class CreateProcessAsUserMethods
    {
        /// <exception cref="System.ComponentModel.Win32Exception">The program was not found or did not start.</exception>
        public static ProcessWrapper StartProcessAsCurrentUser(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true });
            return new ProcessWrapper(process);
        }
    }

    /// <summary>
    /// A started process and its status, found again by ProcessStatusResponse.ProcessKey.
    /// </summary>
    public class ProcessWrapper
    {
        private readonly Process _process;

        public ProcessStatusResponse ProcessStatusResponse { get; }

        public ProcessWrapper(Process process)
        {
            _process = process;
            ProcessStatusResponse = new ProcessStatusResponse
            {
                ProcessKey = Guid.NewGuid().ToString(),
                ProcessId = process.Id,
                // Taken here, not read from the process: a quick tool may have exited already.
                StartTime = DateTime.Now
            };
        }

        /// <summary>
        /// Completes when the process has exited; the status then holds its exit code.
        /// </summary>
        public async Task WaitForExit()
        {
            await _process.WaitForExitAsync();
            ProcessStatusResponse.HasExited = true;
            ProcessStatusResponse.ExitCode = _process.ExitCode;
            ProcessStatusResponse.WinErrorText = new System.ComponentModel.Win32Exception(_process.ExitCode).Message;
            ProcessStatusResponse.RunTime = _process.ExitTime - ProcessStatusResponse.StartTime;
        }
    }
}
