// Stand-in for the SMTP server MainAgent sends to: command line start.
// dotnet run --project stubs/SmtpServer -- [--host 127.0.0.1] [--port 25] [--folder DIR]

using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs.Smtp
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string host = "127.0.0.1";
            int port = 25;
            string folder = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--host":
                        host = args[i + 1];
                        break;
                    case "--port":
                        port = int.Parse(args[i + 1]);
                        break;
                    case "--folder":
                        folder = args[i + 1];
                        break;
                    default:
                        Console.Error.WriteLine("usage: SmtpServer [--host 127.0.0.1] [--port 25] [--folder DIR]");
                        return 2;
                }
            }

            using (SmtpServer server = new SmtpServer { Log = Console.Out })
            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            {
                server.Start(port, host, folder);
                Console.WriteLine("SMTP stand-in listening on {0}:{1}{2}; Ctrl+C stops it", host, server.Port, folder == null ? "" : ", messages in " + folder);
                Action<PosixSignalContext> onSignal = context =>
                {
                    context.Cancel = true;
                    stop.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
                {
                    stop.Wait();
                }
            }
            return 0;
        }
    }
}
