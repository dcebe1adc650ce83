// Stand-in for the admin application MainAgent polls: command line start.
// dotnet run --project stubs/AdminApp -- [--url http://127.0.0.1:8864/] [--state FILE.json]

using System;

namespace Stubs.Admin
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:8864/";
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
                    Console.Error.WriteLine("usage: AdminApp [--url http://127.0.0.1:8864/] [--state FILE.json]");
                    return 2;
                }
            }

            using (AdminAppServer server = new AdminAppServer())
            {
                server.Start(url, stateFile);
                Console.WriteLine("AdminApp stand-in: adminAccessUrl {0}{1}; Ctrl+C stops it", server.BaseUrl, stateFile == null ? "" : ", state in " + stateFile);
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
