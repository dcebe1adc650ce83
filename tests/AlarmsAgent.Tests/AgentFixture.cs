using AlarmsAgent.Common.Config;
using AlarmsAgent.Core;
using AlarmsAgent.Core.RestServer;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AlarmsAgent.Tests
{
    /// <summary>
    /// Starts the agent as its Main does (current directory, exe config, Controller.Start) in a
    /// temp folder with its own alarms XML, general alarms JSON and Windows host state, and a
    /// manager stand-in on loopback that records what the agent posts.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public string Folder { get; }
        public string HostState { get; }
        public ManagerStandIn Manager { get; }
        public Controller Controller { get; }
        public HttpClient Client { get; }
        public string BaseUrl { get; }

        public AgentFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "alarmsagent-" + Guid.NewGuid().ToString("N"));
            HostState = Path.Combine(Folder, "WindowsHost");
            Directory.CreateDirectory(Path.Combine(HostState, "eventlogs"));
            Directory.CreateDirectory(Path.Combine(Folder, "Config"));
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", HostState);

            File.WriteAllText(Path.Combine(HostState, "services.json"), @"[
  { ""ServiceName"": ""TestSvcA"", ""DisplayName"": ""Test service A"", ""Status"": ""Running"", ""StartType"": ""Automatic"" },
  { ""ServiceName"": ""TestSvcB"", ""DisplayName"": ""Test service B"", ""Status"": ""Running"", ""StartType"": ""Automatic"", ""DependsOn"": [ ""TestSvcA"" ] },
  { ""ServiceName"": ""NotWatched"", ""DisplayName"": ""Not watched"", ""Status"": ""Stopped"", ""StartType"": ""Manual"" }
]");
            SetCounter("Processor", "% Processor Time", "_Total", 5);
            SetCounter("LogicalDisk", "% Free Space", "C:", 50, "D:", 50);
            string hourAgo = DateTimeOffset.Now.AddHours(-1).ToString("o");
            File.WriteAllText(Path.Combine(HostState, "eventlogs", "Application.jsonl"),
                $"{{\"Index\":1,\"InstanceId\":100,\"EntryType\":\"Information\",\"Source\":\"App\",\"Message\":\"started\",\"TimeGenerated\":\"{hourAgo}\"}}\n");
            File.WriteAllText(Path.Combine(HostState, "eventlogs", "System.jsonl"), "");
            File.WriteAllText(Path.Combine(Folder, "~EventLogHistory"), "Application,1\n");

            File.Copy(Path.Combine(AppContext.BaseDirectory, "AlarmsConfig.xml"), Path.Combine(Folder, Controller.c_alarmsConfigFileName));
            string alarmsXml = File.ReadAllText(Path.Combine(Folder, Controller.c_alarmsConfigFileName));
            File.WriteAllText(Path.Combine(Folder, Controller.c_alarmsConfigFileName), alarmsXml
                .Replace("<checkIntervalSeconds>30<", "<checkIntervalSeconds>1<")
                .Replace("<sampleIntervalSeconds>30<", "<sampleIntervalSeconds>1<")
                .Replace("<pollingIntervalSeconds>60<", "<pollingIntervalSeconds>1<")
                .Replace("<service>W32Time</service>", "<service>TestSvcA</service><service>TestSvcB</service>")
                .Replace("<name>W32Time</name>", "<name>TestSvcA</name>")
                .Replace("<waitInternalSampleMiliseconds>1000<", "<waitInternalSampleMiliseconds>0<")
                .Replace("<numOfSamples>3<", "<numOfSamples>2<"));
            string monitor = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "Virtual_Monitor.json"));
            File.WriteAllText(Path.Combine(Folder, "Config", "Virtual_Monitor.json"), monitor.Replace("\"Threshold\": \"80\"", "\"Threshold\": \"-1\""));

            Manager = new ManagerStandIn();
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            File.WriteAllText(exeConfig.FilePath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""System"" type=""AlarmsAgent.Common.Config.SystemConfig, AlarmsAgent.Common"" />
  </configSections>
  <System webServiceBaseUrl=""{BaseUrl}"" managerRestBaseUrl=""{Manager.BaseUrl}"" serverType=""Virtual""
          restClientTimeoutMiliseconds=""5000"" waitBetweenSysInfoRequestsMiliseconds=""500""
          ultraCheckInterval=""1"" lowCheckInterval=""1"" />
</configuration>");

            Directory.SetCurrentDirectory(Folder);
            AppConfig.Instance.Refresh();
            Controller = new Controller();
            Controller.Start();

            Client = new HttpClient { BaseAddress = new Uri(BaseUrl) };
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", WebServiceStarter.AuthenticationToken);
        }

        public void SetCounter(string category, string counter, params object[] instancesAndValues)
        {
            string path = Path.Combine(HostState, "perfcounters.json");
            JArray counters = File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
            for (int i = 0; i < instancesAndValues.Length; i += 2)
            {
                string instance = (string)instancesAndValues[i];
                JToken existing = counters.FirstOrDefault(c => (string)c["Category"] == category && (string)c["Counter"] == counter && (string)c["Instance"] == instance);
                existing?.Remove();
                counters.Add(new JObject { ["Category"] = category, ["Counter"] = counter, ["Instance"] = instance, ["Value"] = Convert.ToSingle(instancesAndValues[i + 1]), ["Help"] = counter + " help" });
            }
            File.WriteAllText(path, counters.ToString());
        }

        public void SetServiceStatus(string name, string status)
        {
            string path = Path.Combine(HostState, "services.json");
            JArray services = JArray.Parse(File.ReadAllText(path));
            services.First(s => (string)s["ServiceName"] == name)["Status"] = status;
            File.WriteAllText(path, services.ToString());
        }

        public string ServiceStatus(string name)
        {
            return (string)JArray.Parse(File.ReadAllText(Path.Combine(HostState, "services.json"))).First(s => (string)s["ServiceName"] == name)["Status"];
        }

        public async Task<JToken> GetJson(string path)
        {
            HttpResponseMessage response = await Client.GetAsync(path);
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"GET {path}: {(int)response.StatusCode} {body}");
            return JToken.Parse(body);
        }

        public Task<HttpResponseMessage> Send(HttpMethod method, string path, string json)
        {
            return Client.SendAsync(new HttpRequestMessage(method, path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") });
        }

        public void Dispose()
        {
            Controller.Stop();
            Client.Dispose();
            Manager.Dispose();
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls until the condition holds or the time is up.
        /// </summary>
        public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                {
                    return true;
                }
                await Task.Delay(100);
            }
            return condition();
        }
    }

    /// <summary>
    /// Stands in for MainAgent's agents listener: records each request and answers StatusCode.
    /// </summary>
    public sealed class ManagerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string BaseUrl { get; }
        public ConcurrentQueue<(string Path, string Authorization, JToken Body)> Requests { get; } = new ConcurrentQueue<(string, string, JToken)>();
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public ManagerStandIn()
        {
            BaseUrl = $"http://127.0.0.1:{AgentFixture.FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        public IEnumerable<JToken> Posted(string pathStart)
        {
            return Requests.Where(r => r.Path.StartsWith(pathStart, StringComparison.OrdinalIgnoreCase)).Select(r => r.Body).ToList();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    string body = await reader.ReadToEndAsync();
                    Requests.Enqueue((context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body.Length > 0 ? JToken.Parse(body) : null));
                }
                context.Response.StatusCode = (int)StatusCode;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
