// Stand-in for the OVOC connector's REST API: command line start.
// dotnet run --project stubs/OvocConnector -- [--url http://127.0.0.1:8867/] [--state FILE.json]

using System;

namespace Stubs.Ovoc
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:8867/";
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
                    Console.Error.WriteLine("usage: OvocConnector [--url http://127.0.0.1:8867/] [--state FILE.json]");
                    return 2;
                }
            }

            using (OvocConnectorServer server = new OvocConnectorServer())
            {
                server.Start(url, stateFile);
                Console.WriteLine("OVOC connector stand-in: ovocConnectorAccessUrl {0}{1}; Ctrl+C stops it", server.BaseUrl, stateFile == null ? "" : ", state in " + stateFile);
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
