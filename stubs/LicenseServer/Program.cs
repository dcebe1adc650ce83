// Stand-in for the licence pool server: command line start. MainAgent asks
// {httpLicenseMode}://{LicenseManagerAddress}:{LicenseManagerPort}/, so httpLicenseMode is "http" here.
// dotnet run --project stubs/LicenseServer -- [--url http://127.0.0.1:0/]

using System;

namespace Stubs.License
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:0/";
            if (args.Length == 2 && args[0] == "--url")
            {
                url = args[1];
            }
            else if (args.Length != 0)
            {
                Console.Error.WriteLine("usage: LicenseServer [--url http://127.0.0.1:PORT/]");
                return 2;
            }

            using (LicenseServer server = new LicenseServer { Log = Console.Out })
            {
                server.Start(url);
                Console.WriteLine("Licence server stand-in (refuses every request) on {0}; Ctrl+C stops it", server.Url);
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
