// Stand-in for the Teams SBA service's REST API: command line start.
// dotnet run --project stubs/TeamsSbaService -- [--url http://127.0.0.1:8081/] [--secure-url https://127.0.0.1:8443/] [--state FILE.json]

using System;

namespace Stubs.TeamsSba
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:8081/";
            string secureUrl = "https://127.0.0.1:8443/";
            string stateFile = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--url" && i + 1 < args.Length)
                {
                    url = args[i + 1];
                }
                else if (args[i] == "--secure-url" && i + 1 < args.Length)
                {
                    secureUrl = args[i + 1];
                }
                else if (args[i] == "--state" && i + 1 < args.Length)
                {
                    stateFile = args[i + 1];
                }
                else
                {
                    Console.Error.WriteLine("usage: TeamsSbaService [--url http://127.0.0.1:8081/] [--secure-url https://127.0.0.1:8443/] [--state FILE.json]");
                    return 2;
                }
            }

            using (TeamsSbaServiceServer server = new TeamsSbaServiceServer())
            {
                server.Start(url, stateFile, secureUrl);
                Console.WriteLine("TeamsSbaService stand-in: teamsSbaServiceUrl {0}, teamsSbaServiceSecureUrl {1}{2}; Ctrl+C stops it", server.Url, server.SecureUrl, stateFile == null ? "" : ", state in " + stateFile);
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
