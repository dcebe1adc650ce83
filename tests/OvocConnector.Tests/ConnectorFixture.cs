using Newtonsoft.Json.Linq;
using PublicOvocConnectorService.ServerLogic;
using Stubs.Admin;
using Stubs.OvocServer;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace OvocConnector.Tests
{
    /// <summary>
    /// Starts the connector as its Main does (current directory, exe config, ConnectorService) with
    /// the OVOC server stand-in and the admin application stand-in on loopback, and MainAgent as its
    /// own process, which the connector posts its alarms to and which polls the connector once its
    /// OVOC settings are saved. The tun device needs root.
    /// </summary>
    public sealed class ConnectorFixture : IDisposable
    {
        public const string Serial = "SN7654321";

        public string Folder { get; }
        public OvocServer Ovoc { get; } = new OvocServer();
        public AdminAppServer Admin { get; } = new AdminAppServer();
        public MainAgentProcess MainAgent { get; }
        public ConnectorService Service { get; } = new ConnectorService();
        public HttpClient Connector { get; }
        public string ConfigFile { get; } = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;

        public ConnectorFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ovocconnector-" + Guid.NewGuid().ToString("N"));
            string hostState = Path.Combine(Folder, "WindowsHost");
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "WindowsHost"), hostState);
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", hostState);

            Ovoc.Start();
            Admin.State.AdminInfo = new AdminInfo { SerialNum = Serial, ProductVer = "7.2", ProductType = "SBA" };
            Admin.Start();

            int connectorPort = FreePort();
            MainAgent = new MainAgentProcess(Path.Combine(Folder, "mainagent"), Admin.BaseUrl, $"http://127.0.0.1:{connectorPort}/api/");
            MainAgent.Start();

            File.WriteAllText(ConfigFile, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""System"" type=""PublicOvocConnectorService.Config.SystemConfig, PublicOvocConnectorService"" />
  </configSections>
  <System listeningUrl=""http://127.0.0.1:{connectorPort}/"" monitorAgentUrl=""{MainAgent.Acs.BaseAddress}api/"" useTLS=""false""
          publicOvocIP=""{Ovoc.HostAndPort}"" websocketUser=""{Ovoc.User}"" websocketPassword=""{Ovoc.Password}"" serialNumber=""{Serial}"" />
</configuration>");

            // As Main: the netsh stand-in is found in the program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Service.Start();
            Connector = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{connectorPort}/") };
            Assert.True(WaitFor(() => Task.FromResult(TunAddresses().Contains(AssignedIp()))).Result, "the tunnel did not come up");
            MainAgent.WaitUntilAnswering();
        }

        /// <summary>
        /// The address the OVOC stand-in assigned to this connector.
        /// </summary>
        public string AssignedIp()
        {
            string ip;
            return Ovoc.Devices().TryGetValue(Serial, out ip) ? ip : null;
        }

        /// <summary>
        /// The IPv4 addresses of the tun device.
        /// </summary>
        public static string[] TunAddresses()
        {
            NetworkInterface tun = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == ServerLogicDefs.TunDeviceType);
            return tun == null ? new string[0] : tun.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToArray();
        }

        /// <summary>
        /// Sends an ICMP echo request to address out of the tun device only (the socket is bound to
        /// it, so nothing leaves by another route while the device is rebuilt) and waits for the
        /// reply. Returns the request as sent, or null when no reply came.
        /// </summary>
        public static async Task<byte[]> PingThroughTun(IPAddress address, int timeoutMs = 2000)
        {
            byte[] request = { 8, 0, 0, 0, 0x4F, 0x43, 0, 1, (byte)'o', (byte)'v', (byte)'o', (byte)'c' };
            uint sum = 0;
            for (int i = 0; i < request.Length; i += 2)
            {
                sum += (uint)(request[i] << 8 | request[i + 1]);
            }
            sum = (sum & 0xFFFF) + (sum >> 16);
            request[2] = (byte)(~sum >> 8);
            request[3] = (byte)~sum;
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp))
                {
                    socket.SetRawSocketOption(1 /* SOL_SOCKET */, 25 /* SO_BINDTODEVICE */, Encoding.ASCII.GetBytes(ServerLogicDefs.TunDeviceType + "\0"));
                    await socket.SendToAsync(request, new IPEndPoint(address, 0));
                    byte[] buffer = new byte[1500];
                    using (var timeout = new System.Threading.CancellationTokenSource(timeoutMs))
                    {
                        while (true)
                        {
                            int length = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
                            int header = (buffer[0] & 0x0F) * 4;
                            if (length >= header + 8 && buffer[header] == 0 && buffer[header + 4] == 0x4F && buffer[header + 5] == 0x43)
                            {
                                return request;
                            }
                        }
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is OperationCanceledException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            Service.Stop();
            MainAgent.Dispose();
            Ovoc.Dispose();
            Admin.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static async Task<JToken> Get(HttpClient client, string path)
        {
            HttpResponseMessage response = await client.GetAsync(path);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"GET {path}: {(int)response.StatusCode} {body}");
            return JToken.Parse(body);
        }

        public static async Task<HttpStatusCode> Post(HttpClient client, string path, object body)
        {
            using (HttpResponseMessage response = await client.PostAsync(path, new StringContent(body == null ? "" : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")))
            {
                return response.StatusCode;
            }
        }

        public static async Task<bool> WaitFor(Func<Task<bool>> condition, int seconds = 30)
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
    /// MainAgent run from a copy of its build output with its own config, database and Windows host
    /// state: its server for the local applications on Acs, the admin application stand-in polled
    /// every second, the connector's REST API at connectorUrl and a keep-alive every second.
    /// </summary>
    public sealed class MainAgentProcess : IDisposable
    {
        private readonly string _folder;
        private Process _process;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        public HttpClient Acs { get; }

        public MainAgentProcess(string folder, string adminUrl, string connectorUrl)
        {
            _folder = folder;
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
            string mainAgentOutput = Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, "MainAgent", "bin", output.Parent.Name, output.Name);
            ConnectorFixture.CopyFolder(mainAgentOutput, folder);
            File.Delete(Path.Combine(folder, "MainAgent.db"));

            int acsPort = ConnectorFixture.FreePort();
            Acs = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{acsPort}/") };
            File.WriteAllText(Path.Combine(folder, "MainAgent.dll.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""System"" type=""MainAgent.Config.SystemConfig, MainAgent"" />
  </configSections>
  <System listeningUrlForACS=""{Acs.BaseAddress}"" listeningUrlForClientAgents=""http://127.0.0.1:{ConnectorFixture.FreePort()}/""
          httpClientMode=""http"" adminAccessUrl=""{adminUrl}"" adminRefreshInterval=""1000"" httpLicenseMode=""http""
          localSnmpPort=""{ConnectorFixture.FreePort()}"" sbcInternalIP=""127.0.0.1"" agentKAInterval=""1000"" publicOvocInternalIp=""127.0.0.1"" ovocConnectorAccessUrl=""{connectorUrl}"" />
  <connectionStrings>
    <add name=""MainAgentDbContext"" connectionString=""Data Source=|DataDirectory|MainAgent.db"" providerName=""System.Data.SQLite.EF6"" />
  </connectionStrings>
</configuration>");
        }

        public void Start()
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(_folder, "MainAgent.dll")}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["WINDOWS_HOST_STATE"] = Path.Combine(_folder, "WindowsHost");
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void WaitUntilAnswering()
        {
            bool answered = ConnectorFixture.WaitFor(async () =>
            {
                try { return (await Acs.GetAsync("api/alarms")).IsSuccessStatusCode; }
                catch (HttpRequestException) { return false; }
            }).Result;
            Assert.True(answered, "MainAgent did not start");
        }

        /// <summary>
        /// MainAgent's active alarms as its GET api/alarms lists them.
        /// </summary>
        public async Task<JArray> Alarms()
        {
            return (JArray)await ConnectorFixture.Get(Acs, "api/alarms");
        }

        /// <summary>
        /// Stops it as SIGTERM does: the service stop.
        /// </summary>
        public void Stop()
        {
            if (_process != null && !_process.HasExited)
            {
                kill(_process.Id, 15);
                if (!_process.WaitForExit(20000))
                {
                    _process.Kill(true);
                }
                _process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    [CollectionDefinition("OvocConnector")]
    public class ConnectorCollection : ICollectionFixture<ConnectorFixture>
    {
    }
}
