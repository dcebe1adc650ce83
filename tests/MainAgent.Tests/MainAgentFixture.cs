using MainAgent.ServerLogic;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.WebServerForAgents;
using Newtonsoft.Json.Linq;
using Stubs.Admin;
using Stubs.License;
using Stubs.Sbc;
using Stubs.Smtp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MainAgent.Tests
{
    /// <summary>
    /// Starts MainAgent as its Main does (current directory, exe config, Application.Start) in a
    /// temp folder, with the SMTP, admin application, SBC and licence server stand-ins on
    /// loopback, and an AlarmsAgent of this machine running as its own process and already known
    /// in the database.
    /// </summary>
    public sealed class MainAgentFixture : IDisposable
    {
        public string Folder { get; }
        public string HostState { get; }
        public string MachineFqdn { get; } = Dns.GetHostEntry(Environment.MachineName).HostName.ToUpper();
        public SmtpServer Smtp { get; } = new SmtpServer();
        public AdminAppServer Admin { get; } = new AdminAppServer();
        public SbcServer Sbc { get; } = new SbcServer();
        public LicenseServer License { get; } = new LicenseServer();
        public AlarmsAgentProcess Agent { get; }
        public HttpClient Acs { get; }
        public HttpClient Agents { get; }
        public int SnmpPort { get; } = FreeUdpPort();
        public Application Application { get; } = new Application();

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public MainAgentFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "mainagent-" + Guid.NewGuid().ToString("N"));
            HostState = Path.Combine(Folder, "WindowsHost");
            foreach (string folder in new[] { "Config", "Mibs", "Scripts", "WindowsHost" })
            {
                CopyFolder(Path.Combine(AppContext.BaseDirectory, folder), Path.Combine(Folder, folder));
            }
            // The logon stand-in is native code: it reads the process environment, not .NET's copy.
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", HostState);
            setenv("WINDOWS_HOST_STATE", HostState, 1);

            // MainAgent sends each e-mail on a pool thread and blocks there; the SMTP stand-in shares the pool.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            Smtp.Start();
            Admin.Start();
            Sbc.Start();
            License.Start();
            Admin.State.AdminInfo = new AdminInfo { SerialNum = "SN1234567", ProductVer = "7.2", ProductType = "SBA" };
            Admin.State.Alarms = new List<AdminAlarm> { new AdminAlarm { Name = "acGaCompSrvAlarm", Type = "Alarm", Severity = "Major", Source = "Port1", Text = "link down", AlarmTime = DateTime.Now.ToString() } };
            Admin.State.CertWhiteList = new List<CertWhiteListEntry> { new CertWhiteListEntry { AgentFQDN = MachineFqdn, CertList = new List<string> { "AB12" } } };

            int acsPort = FreePort(), agentsPort = FreePort(), agentPort = FreePort();
            Agent = new AlarmsAgentProcess(Path.Combine(Folder, "agent"), agentPort, $"http://127.0.0.1:{agentsPort}/");
            Agent.Start();

            File.WriteAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""System"" type=""MainAgent.Config.SystemConfig, MainAgent"" />
  </configSections>
  <System listeningUrlForACS=""http://127.0.0.1:{acsPort}/"" listeningUrlForClientAgents=""http://127.0.0.1:{agentsPort}/""
          clientAgentAccessPort=""{agentPort}"" httpClientMode=""http"" adminAccessUrl=""{Admin.BaseUrl}"" adminRefreshInterval=""1000""
          sbcInternalIP=""{Sbc.HostAndPort}"" sbcPollingInterval=""1000"" httpLicenseMode=""http"" localSnmpPort=""{SnmpPort}""
          agentKAInterval=""1000"" emsKAInterval=""1000"" useEventViewer=""true"" publicOvocInternalIp=""127.0.0.1"" ovocConnectorAccessUrl=""http://127.0.0.1:1/api/"" />
  <connectionStrings>
    <add name=""MainAgentDbContext"" connectionString=""Data Source={Path.Combine(Folder, "MainAgent.db")}"" providerName=""System.Data.SQLite.EF6"" />
  </connectionStrings>
</configuration>");

            // The agent of this machine was registered in an earlier run.
            DbSchema.CreateIfNew(Path.Combine(Folder, "Config"));
            using (var connection = new SQLiteConnection(ConfigurationManager.ConnectionStrings["MainAgentDbContext"].ConnectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand("INSERT INTO SystemComponents (fqdn, ip_address, name, type) VALUES (@fqdn, '127.0.0.1', @name, 'Virtual')", connection))
                {
                    command.Parameters.AddWithValue("@fqdn", MachineFqdn);
                    command.Parameters.AddWithValue("@name", "Virtual_" + MachineFqdn.Split('.')[0]);
                    command.ExecuteNonQuery();
                }
            }

            // MainAgent asks the admin application for its alarms once, at its start: the stand-in answers a first time before.
            using (HttpClient warmUp = new HttpClient())
            {
                warmUp.GetStringAsync(Admin.BaseUrl + "activeAlarms").Wait();
            }
            ServerLogicDefs.waitBeforeGetAlarmsSecs = 2;
            ServerLogicDefs.TimerRefreshOnError = 1000;
            Agent.WaitUntilAnswering();
            Directory.SetCurrentDirectory(Folder);
            Application.Start();

            Acs = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{acsPort}/") };
            Agents = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{agentsPort}/") };
            Agents.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", WebServerDefs.AuthenticationToken);
        }

        public async Task<JToken> Get(HttpClient client, string path)
        {
            HttpResponseMessage response = await client.GetAsync(path);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"GET {path}: {(int)response.StatusCode} {body}");
            return JToken.Parse(body);
        }

        public async Task<HttpStatusCode> Send(HttpClient client, HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            using (HttpResponseMessage response = await client.SendAsync(request))
            {
                return response.StatusCode;
            }
        }

        /// <summary>
        /// The active alarms as GET api/alarms lists them.
        /// </summary>
        public Task<JToken> Alarms()
        {
            return Get(Acs, "api/alarms");
        }

        public void Dispose()
        {
            Application.Stop();
            Agent.Dispose();
            Smtp.Dispose();
            Admin.Dispose();
            Sbc.Dispose();
            License.Dispose();
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static async Task<bool> WaitFor(Func<Task<bool>> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (await condition())
                {
                    return true;
                }
                await Task.Delay(200);
            }
            return await condition();
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int FreeUdpPort()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }

    /// <summary>
    /// AlarmsAgent run from a copy of its build output, with its own config and Windows host state:
    /// service AgentSvc is watched and the processor counter is over its threshold from the start.
    /// Its system information reaches MainAgent only from a restart: the retry after its first
    /// post, made before MainAgent runs, is far off, as for an agent registered long ago.
    /// </summary>
    public sealed class AlarmsAgentProcess : IDisposable
    {
        private readonly string _folder;
        private readonly int _port;
        private Process _process;

        public string HostState { get; }

        public AlarmsAgentProcess(string folder, int port, string managerUrl)
        {
            _folder = folder;
            _port = port;
            HostState = Path.Combine(folder, "WindowsHost");
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
            string agentOutput = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "AlarmsAgent.Core", "bin", output.Parent.Name, output.Name);
            MainAgentFixture.CopyFolder(agentOutput, folder);

            File.WriteAllText(Path.Combine(folder, "AlarmsAgent.dll.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""System"" type=""AlarmsAgent.Common.Config.SystemConfig, AlarmsAgent.Common"" />
  </configSections>
  <System webServiceBaseUrl=""http://+:{port}/"" managerRestBaseUrl=""{managerUrl}"" serverType=""Virtual""
          restClientTimeoutMiliseconds=""5000"" waitBetweenSysInfoRequestsMiliseconds=""600000"" />
</configuration>");
            string alarms = Path.Combine(folder, "AlarmsConfig.xml");
            File.WriteAllText(alarms, File.ReadAllText(alarms)
                .Replace("<checkIntervalSeconds>30<", "<checkIntervalSeconds>1<")
                .Replace("<sampleIntervalSeconds>30<", "<sampleIntervalSeconds>1<")
                .Replace("<numOfSamples>3<", "<numOfSamples>1<")
                .Replace("<waitInternalSampleMiliseconds>1000<", "<waitInternalSampleMiliseconds>0<")
                .Replace("<service>W32Time</service>", "<service>AgentSvc</service>"));
            File.WriteAllText(Path.Combine(HostState, "services.json"),
                @"[ { ""ServiceName"": ""AgentSvc"", ""DisplayName"": ""Agent service"", ""Status"": ""Running"", ""StartType"": ""Automatic"" } ]");
            File.WriteAllText(Path.Combine(HostState, "perfcounters.json"),
                @"[ { ""Category"": ""Processor"", ""Counter"": ""% Processor Time"", ""Instance"": ""_Total"", ""Value"": 95 } ]");
        }

        public void Start()
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(_folder, "AlarmsAgent.dll")}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["WINDOWS_HOST_STATE"] = HostState;
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void WaitUntilAnswering()
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", WebServerDefs.AuthenticationToken);
                bool answered = MainAgentFixture.WaitFor(async () =>
                {
                    try { return (await client.GetAsync($"http://127.0.0.1:{_port}/api/status/ping")).IsSuccessStatusCode; }
                    catch (HttpRequestException) { return false; }
                }, 30).Result;
                Assert.True(answered, "AlarmsAgent did not start");
            }
        }

        public void SetServiceStatus(string status)
        {
            string path = Path.Combine(HostState, "services.json");
            JArray services = JArray.Parse(File.ReadAllText(path));
            services[0]["Status"] = status;
            File.WriteAllText(path, services.ToString());
        }

        public string ServiceStatus()
        {
            return (string)JArray.Parse(File.ReadAllText(Path.Combine(HostState, "services.json")))[0]["Status"];
        }

        public string MonitorConfig()
        {
            return File.ReadAllText(Path.Combine(_folder, "Config", "Virtual_Monitor.json"));
        }

        public void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill(true);
                _process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    [CollectionDefinition("MainAgent")]
    public class MainAgentCollection : ICollectionFixture<MainAgentFixture>
    {
    }
}
