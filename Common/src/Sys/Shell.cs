namespace Common.Sys
{
    using System.ComponentModel;
    using System.Diagnostics;

    /// <summary>
    /// Runs a program and waits for it.
    /// </summary>
    public static class Shell
    {
        /// <summary>Exit code used when the program cannot be started, as shells use for a command not found.</summary>
        public const int NotStarted = 127;

        /// <summary>
        /// Runs fileName with arguments, collects its output and returns its exit code. A program
        /// that cannot be started gives <see cref="NotStarted"/> and the reason in stderr.
        /// </summary>
        public static int Execute(string fileName, string arguments, out string stdout, out string stderr)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    stdout = process.StandardOutput.ReadToEnd();
                    stderr = error.GetAwaiter().GetResult();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                stdout = string.Empty;
                stderr = fileName + ": " + ex.Message;
                return NotStarted;
            }
        }
    }
}
