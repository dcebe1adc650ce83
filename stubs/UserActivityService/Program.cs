// Stand-in for the user activity service that the Trouter's forwarder reports to: command line start.
// dotnet run --project stubs/UserActivityService -- [--url http://127.0.0.1:8894/]

using System;

namespace Stubs.UserActivity
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://127.0.0.1:8894/";
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--url" && i + 1 < args.Length)
                {
                    url = args[i + 1];
                }
                else
                {
                    Console.Error.WriteLine("usage: UserActivityService [--url http://127.0.0.1:8894/]");
                    return 2;
                }
            }

            using (UserActivityService service = new UserActivityService())
            {
                service.Start(url);
                Console.WriteLine("User activity service stand-in: ActivityServiceBaseUrl {0}; Ctrl+C stops it", service.Url);
                service.WaitForShutdown();
            }
            return 0;
        }
    }
}
