// Stand-in for SQL Server Express setup: dotnet SQLEXPR_x64.EXE /ACTION=Install /INSTANCENAME=<name> [/Q|/QS ...].
// Installing an instance registers its database engine service with the Windows host of the state folder
// (WINDOWS_HOST_STATE, else the folder above this file's, which stands for the host's C:\sources): the service
// MSSQL$<name>, running, in services.json, and the instance's properties (instanceID, VERSION, SKUNAME) as WMI
// SqlServiceAdvancedProperty instances of the namespace root\Microsoft\SqlServer\ComputerManagement<major>. What it
// did is written to the summary log of setup's log folder (Program Files/Microsoft SQL Server/<major>0/Setup
// Bootstrap/Log/Summary.txt of the state folder). Exit code 0, else 1 with the reason on stderr and in the log.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.SqlServerSetup
{
    public static class Program
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        public static int Main(string[] args)
        {
            Dictionary<string, string> options = args.Where(a => a.StartsWith("/")).Select(a => a.Substring(1).Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1].Trim('"') : "", StringComparer.OrdinalIgnoreCase);
            string state = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
            if (string.IsNullOrEmpty(state))
            {
                state = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            }
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string logFolder = Path.Combine(state, "Program Files", "Microsoft SQL Server", version.Major + "0", "Setup Bootstrap", "Log");

            string instance = options.GetValueOrDefault("INSTANCENAME");
            string error = null;
            if (!"Install".Equals(options.GetValueOrDefault("ACTION"), StringComparison.OrdinalIgnoreCase))
            {
                error = "The action is not supported: only /ACTION=Install is";
            }
            else if (string.IsNullOrEmpty(instance) || instance.Length > 16 || !instance.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                error = $"The instance name '{instance}' is not valid";
            }
            else
            {
                error = Install(state, instance, version);
            }

            Directory.CreateDirectory(logFolder);
            File.AppendAllText(Path.Combine(logFolder, "Summary.txt"), $"{DateTime.Now:s} Overall summary: {(error == null ? "Passed" : "Failed")}; " +
                $"instance {instance}, version {version}; command line: {string.Join(" ", args)}{(error == null ? "" : "; " + error)}{Environment.NewLine}");
            if (error != null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            Console.WriteLine($"SQL Server {version} instance {instance} installed");
            return 0;
        }

        /// <summary>Registers the instance; the reason when it can't.</summary>
        private static string Install(string state, string instance, Version version)
        {
            string serviceName = "MSSQL$" + instance;
            string servicesPath = Path.Combine(state, "services.json");
            JsonArray services = Read(servicesPath);
            if (services.Any(s => serviceName.Equals((string)s["ServiceName"], StringComparison.OrdinalIgnoreCase)))
            {
                return $"The instance name '{instance}' is already in use";
            }

            string wmiPath = Path.Combine(state, "wmi", "root", "Microsoft", "SqlServer", "ComputerManagement" + version.Major, "SqlServiceAdvancedProperty.json");
            JsonArray properties = Read(wmiPath);
            foreach (var (name, value) in new[] { ("instanceID", $"MSSQL{version.Major}.{instance}"), ("VERSION", version.ToString()), ("SKUNAME", "Express Edition (64-bit)") })
            {
                properties.Add(new JsonObject { ["ServiceName"] = serviceName, ["SQLServiceType"] = 1, ["PropertyName"] = name, ["PropertyStrValue"] = value });
            }
            Write(wmiPath, properties);

            services.Add(new JsonObject { ["ServiceName"] = serviceName, ["DisplayName"] = $"SQL Server ({instance})", ["Status"] = "Running", ["StartType"] = "Automatic" });
            Write(servicesPath, services);
            return null;
        }

        private static JsonArray Read(string path)
        {
            return File.Exists(path) ? (JsonArray)JsonNode.Parse(File.ReadAllText(path)) : new JsonArray();
        }

        private static void Write(string path, JsonArray array)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, array.ToJsonString(Json));
            File.Move(temp, path, true);
        }
    }
}
