using AlarmsAgent.Common;
using NLog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlarmsAgent.Core
{
    /// <summary>
    /// Runs the agent in the foreground as the Windows service would run it: the service start
    /// starts the Controller, Ctrl+C or SIGTERM stops it as the service stop does.
    /// </summary>
    public static class Program
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public static int Main(string[] args)
        {
            // The event log history and Config/*.json are read relative to the program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            ManualResetEventSlim stopEvent = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopEvent.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopEvent.Set(); }))
            {
                Controller controller = new Controller();
                try
                {
                    log.Info("{0} starting", CommonData.ServiceName);
                    controller.Start();
                }
                catch (Exception e)
                {
                    log.Fatal(e, "{0} failed to start", CommonData.ServiceName);
                    controller.Stop();
                    LogManager.Shutdown();
                    return 1;
                }

                stopEvent.Wait();
                log.Info("{0} stopping", CommonData.ServiceName);
                controller.Stop();
            }
            LogManager.Shutdown();
            return 0;
        }
    }
}
