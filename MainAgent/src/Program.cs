using NLog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MainAgent
{
    /// <summary>
    /// Runs MainAgent in the foreground as the Windows service would: the service start starts
    /// the Application, Ctrl+C or SIGTERM stops it as the service stop does.
    /// </summary>
    public static class Program
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static int Main(string[] args)
        {
            // Config/, Scripts/ and Mibs/ are read relative to the program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            ManualResetEventSlim stopEvent = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopEvent.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopEvent.Set(); }))
            {
                Application application = new Application();
                try
                {
                    application.Start();
                }
                catch (Exception ex)
                {
                    log.Fatal(ex, "MainAgent failed to start");
                    application.Stop();
                    LogManager.Shutdown();
                    return 1;
                }

                stopEvent.Wait();
                application.Stop();
            }
            LogManager.Shutdown();
            return 0;
        }
    }
}
