using System;
using System.Diagnostics;
using NLog;

namespace PublicOvocConnectorService.CmdShellLayer
{
    /// <summary>
    /// Network settings made with the system's netsh command.
    /// </summary>
    public static class CmdShellNetworkFuncs
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private const int CommandTimeoutMs = 30000;

        /// <summary>
        /// Sets a static IPv4 address and mask on the adapter named name; ErrorCodes.Success when
        /// netsh succeeds, else ErrorCodes.ActionFailed.
        /// </summary>
        public static int SetLocalIpAddress(string name, string ipAddress, string mask)
        {
            return RunNetsh(string.Format("interface ipv4 set address name=\"{0}\" static {1} {2}", name, ipAddress, mask));
        }

        private static int RunNetsh(string arguments)
        {
            log.Info("CmdShellNetworkFuncs: netsh {0}", arguments);
            ProcessStartInfo start = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process process = Process.Start(start))
                {
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(CommandTimeoutMs))
                    {
                        process.Kill();
                        log.Error("CmdShellNetworkFuncs: netsh did not end within {0} ms", CommandTimeoutMs);
                        return ErrorCodes.ActionFailed;
                    }
                    if (process.ExitCode != 0)
                    {
                        log.Error("CmdShellNetworkFuncs: netsh failed with exit code {0}: {1}{2}", process.ExitCode, output.Result, error.Result);
                        return ErrorCodes.ActionFailed;
                    }
                    return ErrorCodes.Success;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "CmdShellNetworkFuncs: netsh could not be run");
                return ErrorCodes.ActionFailed;
            }
        }
    }
}
