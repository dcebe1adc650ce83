// Stand-in for the SBC's REST API MainAgent polls: command line start. MainAgent asks
// http://{sbcInternalIP}/api/v1/..., so sbcInternalIP is the address (port 80) or "address:port".
// dotnet run --project stubs/Sbc -- [--url http://127.0.0.2:80/] [--state FILE.json]

using System;

namespace Stubs.Sbc
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.2:80/";
            string stateFile = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--url" && i + 1 < args.Length)
                {
                    url = args[i + 1];
                }
                else if (args[i] == "--state" && i + 1 < args.Length)
                {
                    stateFile = args[i + 1];
                }
                else
                {
                    Console.Error.WriteLine("usage: Sbc [--url http://127.0.0.2:80/] [--state FILE.json]");
                    return 2;
                }
            }

            using (SbcServer server = new SbcServer())
            {
                server.Start(url, stateFile);
                Console.WriteLine("SBC stand-in: sbcInternalIP {0} ({1}api/v1/){2}; Ctrl+C stops it", server.HostAndPort, server.Url, stateFile == null ? "" : ", state in " + stateFile);
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
