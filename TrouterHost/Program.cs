using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace TrouterHost
{
    public static class Program
    {
        /// <summary>
        /// Runs the Trouter in the foreground from its program folder with trouterhost.json (or
        /// the settings file given as the first argument); Ctrl+C or SIGTERM stops it.
        /// </summary>
        public static int Main(string[] args)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            using ILoggerFactory loggerFactory = LoggerFactory.Create(builder => builder
                .AddSimpleConsole(options => options.TimestampFormat = "HH:mm:ss.fff ")
                .SetMinimumLevel(LogLevel.Information));
            var stop = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });

            TrouterHostApp app = TrouterHostApp.Start(args.Length > 0 ? args[0] : "trouterhost.json", loggerFactory);
            stop.Wait();
            app.StopAsync().GetAwaiter().GetResult();
            return 0;
        }
    }
}
