using Newtonsoft.Json.Linq;
using RestModel.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace AlarmsAgent.Tests
{
    /// <summary>
    /// One test a job of the agent, through its REST API and what it posts to the manager.
    /// </summary>
    [Collection("Agent")]
    public class AgentJobsTests
    {
        private readonly AgentFixture _agent;

        public AgentJobsTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// The agent posts severities by name, and several names stand for one level.
        /// </summary>
        private static bool Is(JToken severity, ESeverityType expected)
        {
            return Enum.Parse<ESeverityType>((string)severity) == expected;
        }

        [Fact]
        public async Task PingAndSystemInfoAreServedAndPostedAtStart()
        {
            Assert.Equal("I'm alive", (string)await _agent.GetJson("api/status/ping"));
            JToken info = await _agent.GetJson("api/systemInfo");
            Assert.Equal("Virtual", (string)info["ComponentType"]);
            Assert.NotEmpty(info["IpAddresses"]);

            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/systemInfo").Any()));
            var posted = _agent.Manager.Requests.First(r => r.Path.StartsWith("/api/systemInfo"));
            Assert.Equal("bearer <bearer-token>", posted.Authorization);
            Assert.Equal((string)info["MachineFqdn"], (string)posted.Body["MachineFqdn"]);
        }

        [Fact]
        public async Task StoppedServiceRaisesAnAlarmThatClearsWhenItRunsAgain()
        {
            _agent.SetServiceStatus("TestSvcA", "Stopped");
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/services/").SelectMany(b => b["Services"])
                .Any(s => (string)s["ServiceName"] == "TestSvcA" && (string)s["Status"] == "Stopped" && Is(s["Severity"], ESeverityType.Major))));
            JToken notRunning = await _agent.GetJson("api/alarms/services");
            Assert.Contains(notRunning["Services"], s => (string)s["ServiceName"] == "TestSvcA");

            _agent.SetServiceStatus("TestSvcA", "Running");
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/services/").SelectMany(b => b["Services"])
                .Any(s => (string)s["ServiceName"] == "TestSvcA" && (string)s["Status"] == "Running")));
            Assert.DoesNotContain((await _agent.GetJson("api/alarms/services"))["Services"], s => (string)s["ServiceName"] == "TestSvcA");
        }

        [Fact]
        public async Task WindowServiceStatusListsStopsAndStartsWatchedServices()
        {
            JToken list = await _agent.GetJson("api/windowServiceStatus");
            Assert.Equal(new[] { "TestSvcA", "TestSvcB" }, list.Select(s => (string)s["Name"]).OrderBy(n => n));
            Assert.Equal("TestSvcB", (string)list.First(s => (string)s["Name"] == "TestSvcA")["DependentServices"][0]);

            HttpResponseMessage stop = await _agent.Send(HttpMethod.Post, "api/windowServiceStatus", "{\"Service\":\"TestSvcB\",\"StartService\":false}");
            Assert.Equal(HttpStatusCode.NoContent, stop.StatusCode);
            Assert.Equal("Stopped", _agent.ServiceStatus("TestSvcB"));

            HttpResponseMessage start = await _agent.Send(HttpMethod.Post, "api/windowServiceStatus", "{\"Service\":\"TestSvcB\",\"StartService\":true}");
            Assert.Equal(HttpStatusCode.NoContent, start.StatusCode);
            Assert.Equal("Running", _agent.ServiceStatus("TestSvcB"));

            HttpResponseMessage unknown = await _agent.Send(HttpMethod.Post, "api/windowServiceStatus", "{\"Service\":\"NoSuchService\",\"StartService\":true}");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        }

        [Fact]
        public async Task CounterPastItsThresholdRaisesAndClearsAnAlarm()
        {
            _agent.SetCounter("Processor", "% Processor Time", "_Total", 95);
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/performanceCounters/").SelectMany(b => b["PerformanceCounters"])
                .Any(c => (string)c["CounterName"] == "% Processor Time/_Total" && Is(c["Severity"], ESeverityType.Major))));
            JToken active = await _agent.GetJson("api/alarms/performanceCounters");
            Assert.Contains(active["PerformanceCounters"], c => (string)c["CounterName"] == "% Processor Time/_Total");

            _agent.SetCounter("Processor", "% Processor Time", "_Total", 5);
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/performanceCounters/").SelectMany(b => b["PerformanceCounters"])
                .Any(c => (string)c["CounterName"] == "% Processor Time/_Total" && Is(c["Severity"], ESeverityType.Cleared))));
        }

        [Fact]
        public async Task StarInstanceWatchesEveryInstanceOfTheCategory()
        {
            _agent.SetCounter("LogicalDisk", "% Free Space", "D:", 3);
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/performanceCounters/").SelectMany(b => b["PerformanceCounters"])
                .Any(c => (string)c["CounterName"] == "% Free Space/D:" && Is(c["Severity"], ESeverityType.Critical))));
            Assert.DoesNotContain((await _agent.GetJson("api/alarms/performanceCounters"))["PerformanceCounters"], c => (string)c["CounterName"] == "% Free Space/C:");
            _agent.SetCounter("LogicalDisk", "% Free Space", "D:", 50);
        }

        [Fact]
        public async Task NewEventLogEntryIsPostedAndMissedOnesAreReturnedOnce()
        {
            EventLog.WriteEntry("Application Error", "suppressed by the ignore list", EventLogEntryType.Error, 1000);
            EventLog.WriteEntry("TestApp", "disk is failing", EventLogEntryType.Error, 7);
            EventLog.WriteEntry("TestApp", "just information", EventLogEntryType.Information, 8);
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/eventLog/").Any(b => (string)b["Description"] == "disk is failing")));
            Assert.DoesNotContain(_agent.Manager.Posted("/api/alarms/eventLog/"), b => (string)b["Description"] == "just information" || (string)b["Description"] == "suppressed by the ignore list");

            // While the manager refuses the posts, the record id stays and the entries wait for the poll.
            _agent.Manager.StatusCode = HttpStatusCode.InternalServerError;
            try
            {
                EventLog.WriteEntry("TestApp", "missed warning", EventLogEntryType.Warning, 9);
                Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Requests.Any(r => r.Body != null && (string)r.Body["Description"] == "missed warning")));
            }
            finally
            {
                _agent.Manager.StatusCode = HttpStatusCode.OK;
            }

            JToken records = await _agent.GetJson("api/alarms/eventLogs/Application");
            Assert.Equal(new[] { "missed warning" }, records["EventLogsAndRecords"]["Application"]["EventRecordData"].Select(r => (string)r["Description"]));
            JToken again = await _agent.GetJson("api/alarms/eventLogs");
            Assert.Empty(again["EventLogsAndRecords"]["Application"]["EventRecordData"]);
        }

        [Fact]
        public async Task PastHoursScanPostsTheWorstLevelWhenItChanges()
        {
            EventLog.WriteEntry("TestSys", "driver error", EventLogEntryType.Error, 11);
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/eventLog/pastHours/").Any(b => Is(b["Severity"], ESeverityType.Major))));

            File.AppendAllText(Path.Combine(_agent.HostState, "eventlogs", "System.jsonl"),
                $"{{\"Index\":100,\"InstanceId\":41,\"Level\":1,\"EntryType\":\"Error\",\"Source\":\"Kernel-Power\",\"Message\":\"critical\",\"TimeGenerated\":\"{DateTimeOffset.Now:o}\"}}\n");
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/eventLog/pastHours/").Any(b => Is(b["Severity"], ESeverityType.Major))));
        }

        [Fact]
        public async Task DiskAndCertificateAlarmsFollowTheirThresholds()
        {
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/general/").SelectMany(b => b["General"]).Any(g => ((string)g["Text"]).StartsWith("OS disk usage"))));

            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=expiring.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(5));
                string store = Path.Combine(_agent.HostState, "certificates", "LocalMachine", "My");
                Directory.CreateDirectory(store);
                File.WriteAllBytes(Path.Combine(store, "expiring.cer"), cert.Export(X509ContentType.Cert));
            }
            Assert.True(await AgentFixture.WaitFor(() => _agent.Manager.Posted("/api/alarms/general/").SelectMany(b => b["General"])
                .Any(g => Is(g["Severity"], ESeverityType.Major) && ((string)g["Text"]).Contains("CN=expiring.test"))));
            JToken general = await _agent.GetJson("api/alarms/general");
            Assert.Contains(general["General"], g => ((string)g["Text"]).Contains("expires in"));
        }

        [Fact]
        public async Task CertWhiteListIsWrittenToTheMonitorConfig()
        {
            try
            {
                HttpResponseMessage response = await _agent.Send(HttpMethod.Post, "api/certWhiteList", "{\"CertList\":[\"AB12\"]}");
                Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
                JObject monitor = JObject.Parse(File.ReadAllText(Path.Combine(_agent.Folder, "Config", "Virtual_Monitor.json")));
                Assert.Equal("AB12", (string)monitor["AgentAlarms"]["CERT_EXPIRATION_IN_DAYS"]["WhiteList"][0]);
                Assert.Equal("IntHigher", (string)monitor["AgentAlarms"]["DISK_USED_PCT_OS"]["AlertWhen"]);
            }
            finally
            {
                await _agent.Send(HttpMethod.Post, "api/certWhiteList", "{\"CertList\":[]}");
            }
        }

        [Fact]
        public async Task UpdateAlarmsConfigurationNeedsEveryAlarmTypeAndNoToken()
        {
            string monitor = File.ReadAllText(Path.Combine(_agent.Folder, "Config", "Virtual_Monitor.json"));
            using HttpClient anonymous = new HttpClient { BaseAddress = new Uri(_agent.BaseUrl) };

            HttpResponseMessage ok = await anonymous.PostAsync("api/debuging/UpdateAlarmsConfiguration", new StringContent(monitor, System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);

            HttpResponseMessage partial = await anonymous.PostAsync("api/debuging/UpdateAlarmsConfiguration", new StringContent("{\"AgentAlarms\":{}}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, partial.StatusCode);

            HttpResponseMessage empty = await anonymous.PostAsync("api/debuging/UpdateAlarmsConfiguration", new StringContent("", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        }

        [Fact]
        public async Task AlarmCanBeSwitchedOffAndOnRemotely()
        {
            HttpResponseMessage off = await _agent.Send(HttpMethod.Post, "api/alarms/onOff/ServiceAlarm", "{\"TurnOn\":false}");
            Assert.Equal(HttpStatusCode.NoContent, off.StatusCode);
            JToken status = JToken.Parse(await (await _agent.Send(HttpMethod.Post, "api/alarms/status", null)).Content.ReadAsStringAsync());
            Assert.False(status["OnOffAlarms"].Children<JProperty>().Single(p => p.Name.StartsWith("Service")).Value.Value<bool>());
            Assert.Equal(HttpStatusCode.BadRequest, (await _agent.Client.GetAsync("api/alarms/services")).StatusCode);

            HttpResponseMessage on = await _agent.Send(HttpMethod.Post, "api/alarms/onOff/ServiceAlarm", "{\"TurnOn\":true}");
            Assert.Equal(HttpStatusCode.NoContent, on.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await _agent.Send(HttpMethod.Post, "api/alarms/onOff/ServiceAlarm", "{\"TurnOn\":true}")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _agent.Client.GetAsync("api/alarms/services")).StatusCode);
        }

        [Fact]
        public async Task SystemConfigIsListedChangedAndReloaded()
        {
            JToken items = await _agent.GetJson("api/config/system");
            JToken timeout = items["ConfigItems"].Single(i => (string)i["Name"] == "RestClientTimeoutMiliseconds");
            Assert.Equal("5000", (string)timeout["Value"]);
            Assert.Equal("20000", (string)timeout["DefaultValue"]);

            HttpResponseMessage put = await _agent.Send(HttpMethod.Put, "api/config/system", "{\"Name\":\"RestClientTimeoutMiliseconds\",\"Value\":\"6000\"}");
            Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
            Assert.Contains("restClientTimeoutMiliseconds=\"6000\"", File.ReadAllText(System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath));
            Assert.Equal(HttpStatusCode.NoContent, (await _agent.Client.GetAsync("api/config/system/refresh")).StatusCode);
            Assert.Equal("6000", (string)(await _agent.GetJson("api/config/system"))["ConfigItems"].Single(i => (string)i["Name"] == "RestClientTimeoutMiliseconds")["Value"]);

            HttpResponseMessage bad = await _agent.Send(HttpMethod.Put, "api/config/system", "{\"Name\":\"NoSuchValue\",\"Value\":\"1\"}");
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        }

        [Fact]
        public async Task RequestWithoutTheBearerTokenIsRefused()
        {
            using HttpClient anonymous = new HttpClient { BaseAddress = new Uri(_agent.BaseUrl) };
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("api/status/ping")).StatusCode);
            anonymous.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("api/systemInfo")).StatusCode);
        }
    }
}
