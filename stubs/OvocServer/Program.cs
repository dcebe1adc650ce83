// Stand-in for the public OVOC server's tunnel endpoint: command line start.
// dotnet run --project stubs/OvocServer -- [--url http://127.0.0.1:8870/] [--user ovoc] [--password ovoc]

using System;

namespace Stubs.OvocServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:8870/";
            using (OvocServer server = new OvocServer())
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    if (args[i] == "--url" && i + 1 < args.Length)
                    {
                        url = args[i + 1];
                    }
                    else if (args[i] == "--user" && i + 1 < args.Length)
                    {
                        server.User = args[i + 1];
                    }
                    else if (args[i] == "--password" && i + 1 < args.Length)
                    {
                        server.Password = args[i + 1];
                    }
                    else
                    {
                        Console.Error.WriteLine("usage: OvocServer [--url http://127.0.0.1:8870/] [--user ovoc] [--password ovoc]");
                        return 2;
                    }
                }

                server.Start(url);
                Console.WriteLine("OVOC server stand-in: publicOvocIP {0}, tunnel address {1}/{2}; Ctrl+C stops it", server.HostAndPort, OvocServer.Address, OvocServer.PrefixLength);
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
