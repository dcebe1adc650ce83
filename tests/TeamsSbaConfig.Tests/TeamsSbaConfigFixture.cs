using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.TeamsSba;
using System;
using System.Collections.Concurrent;
using System.Configuration;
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

namespace TeamsSbaConfig.Tests
{
    /// <summary>
    /// Starts TeamsSbaConfig as its Main does (current directory, exe config, Application.Start) in a
    /// temp folder, with the Teams SBA service stand-in and a receiver of what it posts to OVOC on
    /// loopback. Besides the shipped accounts, the account this process runs as is a local
    /// administrator (password "pw"); the host reaches the domain corp.example, and sba.info waits
    /// to be applied to the first adapter.
    /// </summary>
    public sealed class TeamsSbaConfigFixture : IDisposable
    {
        private readonly HttpListener _ovoc = new HttpListener();

        public string Folder { get; }
        public string HostState { get; }
        public TeamsSbaServiceServer TeamsSba { get; } = new TeamsSbaServiceServer();
        public Application Application { get; } = new Application();
        public HttpClient Client { get; }
        public Uri BaseUrl { get; }

        /// <summary>The external address configuration waiting in sba.info at start.</summary>
        public static readonly object SbaInfo = new { mac_address = "00:15:5D:0A:01:01", ip_address = "198.51.100.10", subnet_mask = "255.255.255.0", default_gateway = "198.51.100.1", dns_server = "198.51.100.53" };

        /// <summary>The requests posted to the OVOC URLs: path and body.</summary>
        public ConcurrentQueue<(string Path, string Body)> OvocPosts { get; } = new ConcurrentQueue<(string, string)>();

        /// <summary>The account this process runs as, e.g. HOST\root.</summary>
        public string ProcessAccount { get; } = Environment.MachineName + "\\" + Environment.UserName;

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public TeamsSbaConfigFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "teamssbaconfig-" + Guid.NewGuid().ToString("N"));
            HostState = Path.Combine(Folder, "WindowsHost");
            foreach (string folder in new[] { "Config", "Resources", "WindowsHost" })
            {
                CopyFolder(Path.Combine(AppContext.BaseDirectory, folder), Path.Combine(Folder, folder));
            }
            File.AppendAllText(Path.Combine(HostState, "users.txt"), $".\\{Environment.UserName}\tpw\tAdministrators\n");
            File.WriteAllText(Path.Combine(HostState, "domain.json"), @"{ ""Name"": ""corp.example"", ""Groups"": [ ""SBA Admins"", ""Domain Admins"" ] }");
            Directory.CreateDirectory(Path.Combine(HostState, "ProConnect", "Task"));
            File.WriteAllText(Path.Combine(HostState, "ProConnect", "Task", "sba.info"), JsonConvert.SerializeObject(SbaInfo));
            // As Main: the Windows tools (netsh, msiexec, scwcmd) are found in the current directory.
            foreach (string tool in new[] { "netsh.exe", "msiexec", "scwcmd" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, tool), Path.Combine(Folder, tool));
            }
            // The logon stand-in is native code: it reads the process environment, not .NET's copy.
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", HostState);
            setenv("WINDOWS_HOST_STATE", HostState, 1);

            int ovocPort = FreePort(), port = FreePort();
            _ovoc.Prefixes.Add($"http://127.0.0.1:{ovocPort}/");
            _ovoc.Start();
            Task.Run(ReceiveOvocPosts);
            string ovocConfig = Path.Combine(Folder, "Config", "OvocConfig.json");
            File.WriteAllText(ovocConfig, File.ReadAllText(ovocConfig).Replace("http://127.0.0.1:8862/", $"http://127.0.0.1:{ovocPort}/"));

            TeamsSba.State.Status = "Degraded";
            TeamsSba.Start();

            File.WriteAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""System"" type=""TeamsSbaConfig.Config.SystemConfig, TeamsSbaConfig"" />
  </configSections>
  <System listeningUrl=""http://127.0.0.1:{port}/"" teamsSbaServiceUrl=""{TeamsSba.Url}"" teamsSbaServiceSecureUrl=""{TeamsSba.SecureUrl}"" teamsSbaServiceCheckTimerIntSec=""10""
          internalPrivateAddress=""198.51.100.130"" internalPrivatePingAddress=""127.0.0.1"" sourcesFolder=""WindowsHost/sources"" proConnectConfigDir=""WindowsHost/ProConnect/Task"" />
</configuration>");

            Directory.SetCurrentDirectory(Folder);
            Application.Start();
            BaseUrl = new Uri($"http://127.0.0.1:{port}/");
            Client = new HttpClient { BaseAddress = BaseUrl };
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)RequestToken(".", "admin", "admin").Result["access_token"]);
        }

        /// <summary>POST api/token/request; the answer's JSON, or null when it is refused with the status.</summary>
        public async Task<JObject> RequestToken(string domain, string user, string password, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var response = await new HttpClient().PostAsync(new Uri(BaseUrl, "api/token/request"), Json(new { Domain = domain, Username = user, Password = password }));
            Assert.Equal(expected, response.StatusCode);
            return expected == HttpStatusCode.OK ? JObject.Parse(await response.Content.ReadAsStringAsync()) : null;
        }

        /// <summary>Sends the request with the administrator's token; the status and the answer's JSON (null when empty).</summary>
        public async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string path, object body = null, HttpClient client = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body == null ? null : Json(body) };
            using (HttpResponseMessage response = await (client ?? Client).SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
            }
        }

        /// <summary>Sends the request and checks it succeeds; the answer's JSON.</summary>
        public async Task<JToken> Ok(HttpMethod method, string path, object body = null)
        {
            var (status, json) = await Send(method, path, body);
            Assert.True((int)status / 100 == 2, $"{method} {path}: {(int)status} {json}");
            return json;
        }

        public static StringContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        public void Dispose()
        {
            Application.Stop();
            TeamsSba.Dispose();
            _ovoc.Close();
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static async Task<bool> WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                await Task.Delay(200);
            }
            return condition();
        }

        private async Task ReceiveOvocPosts()
        {
            while (_ovoc.IsListening)
            {
                HttpListenerContext context;
                try { context = await _ovoc.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    OvocPosts.Enqueue((context.Request.Url.AbsolutePath, await reader.ReadToEndAsync()));
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }

    [CollectionDefinition("TeamsSbaConfig")]
    public class TeamsSbaConfigCollection : ICollectionFixture<TeamsSbaConfigFixture>
    {
    }
}
