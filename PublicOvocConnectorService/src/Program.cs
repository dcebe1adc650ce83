using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;
using PublicOvocConnectorService.ServerLogic;

namespace PublicOvocConnectorService
{
    /// <summary>
    /// Runs the connector in the foreground as the Windows service would: the service start starts
    /// the ConnectorService, Ctrl+C or SIGTERM stops it as the service stop does.
    /// </summary>
    public static class Program
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static int Main(string[] args)
        {
            // WindowsHost/ and the netsh stand-in are found in the program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            ManualResetEventSlim stopEvent = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopEvent.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopEvent.Set(); }))
            {
                ConnectorService service = new ConnectorService();
                try
                {
                    log.Info("PublicOvocConnectorService starting");
                    service.Start();
                }
                catch (Exception ex)
                {
                    log.Fatal(ex, "PublicOvocConnectorService failed to start");
                    service.Stop();
                    LogManager.Shutdown();
                    return 1;
                }

                stopEvent.Wait();
                log.Info("PublicOvocConnectorService stopping");
                service.Stop();
            }
            LogManager.Shutdown();
            // The tun device's reader thread still waits for the read its device's close left
            // pending: the process ends here, as the service's process does once it stopped.
            Environment.Exit(0);
            return 0;
        }
    }
}
