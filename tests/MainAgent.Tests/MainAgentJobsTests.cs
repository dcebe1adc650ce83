using MainAgent.Config;
using MainAgent.SQLiteDBAccessLayer;
using Newtonsoft.Json.Linq;
using RestModel.Model;
using Stubs.Admin;
using Stubs.Sbc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xunit;

namespace MainAgent.Tests
{
    /// <summary>
    /// One test a job of MainAgent, through its two REST servers as the agents, the local
    /// applications and the outside systems reach them.
    /// </summary>
    [Collection("MainAgent")]
    public class MainAgentJobsTests
    {
        private readonly MainAgentFixture _main;

        public MainAgentJobsTests(MainAgentFixture main)
        {
            _main = main;
        }

        private Task Register(string fqdn)
        {
            return _main.Send(_main.Agents, HttpMethod.Post, "api/systemInfo",
                new { MachineFqdn = fqdn, IpAddresses = new[] { "10.0.0.5" }, OsVersion = "test os", ComponentType = "Virtual", UpTime = "12/14/2026 08:00:00" });
        }

        private async Task<JToken> Alarm(Func<JToken, bool> match)
        {
            return (await _main.Alarms()).FirstOrDefault(match);
        }

        private static bool Is(JToken severity, ESeverityType expected)
        {
            return severity.Type == JTokenType.Integer ? (int)severity == (int)expected : Enum.Parse<ESeverityType>((string)severity) == expected;
        }

        [Fact]
        public async Task AgentIsRegisteredListedAndDeletedWithItsAlarms()
        {
            await Register("agent1.test");
            JToken component = (await _main.Get(_main.Acs, "api/adminInfo/systemComponents")).Single(c => (string)c["fqdn"] == "AGENT1.TEST");
            Assert.Equal("Virtual_AGENT1", (string)component["name"]);
            Assert.Equal("10.0.0.5", (string)component["ip_address"]);
            Assert.Equal("test os", (string)component["comp_version"]);

            await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/general/agent1.test",
                new { General = new[] { new { Name = "acGaCompPcGenAlarm", Source = "disk", Text = "disk full", Severity = "Major", AlarmTime = DateTime.Now } } });
            Assert.NotNull(await Alarm(a => (string)a["Text"] == "disk full"));

            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Delete, "api/adminInfo/systemComponent/AGENT1.TEST", null));
            Assert.DoesNotContain(await _main.Get(_main.Acs, "api/adminInfo/systemComponents"), c => (string)c["fqdn"] == "AGENT1.TEST");
            Assert.Null(await Alarm(a => (string)a["Text"] == "disk full"));
        }

        [Fact]
        public async Task AgentAlarmsOnTheFiveRoutesAreRaisedEscalatedAndCleared()
        {
            await Register("agent2.test");
            string general = "api/alarms/general/agent2.test";
            await _main.Send(_main.Agents, HttpMethod.Post, general, new { General = new[] { new { Name = "acGaCompPcGenAlarm", Source = "C:", Text = "disk 85%", Severity = "Minor", AlarmTime = DateTime.Now } } });
            Assert.True(Is((await Alarm(a => (string)a["Source"] == "SBA\\Virtual_AGENT2/C:"))["Severity"], ESeverityType.Minor));
            await _main.Send(_main.Agents, HttpMethod.Post, general, new { General = new[] { new { Name = "acGaCompPcGenAlarm", Source = "C:", Text = "disk 95%", Severity = "Major", AlarmTime = DateTime.Now } } });
            JToken escalated = await Alarm(a => (string)a["Source"] == "SBA\\Virtual_AGENT2/C:");
            Assert.True(Is(escalated["Severity"], ESeverityType.Major));
            Assert.Equal("disk 95%", (string)escalated["Text"]);
            await _main.Send(_main.Agents, HttpMethod.Post, general, new { General = new[] { new { Name = "acGaCompPcGenAlarm", Source = "C:", Severity = "Cleared", AlarmTime = DateTime.Now } } });
            Assert.Null(await Alarm(a => (string)a["Source"] == "SBA\\Virtual_AGENT2/C:"));

            await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/services/agent2.test", new { Services = new[] { new { ServiceName = "Spooler", Status = "Stopped", StartMode = "Automatic", Severity = "Major" } } });
            await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/performanceCounters/agent2.test", new { PerformanceCounters = new[] { new { Id = 1, CategoryName = "Memory", CounterName = "Available Mbytes", Threshold = 10, AlertWhen = "SmallerThanThreshold", Severity = "Critical", Type = "Memory", SampleValue = 3 } } });
            await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/eventLog/pastHours/agent2.test", new { Severity = "Warning" });
            JToken alarms = await _main.Alarms();
            Assert.Contains(alarms, a => (string)a["Name"] == "acGaCompSrvAlarm" && (string)a["Source"] == "SBA\\Virtual_AGENT2/Spooler");
            Assert.Contains(alarms, a => (string)a["Name"] == "acGaCompPcServAlarm" && Is(a["Severity"], ESeverityType.Critical));
            Assert.Contains(alarms, a => (string)a["Name"] == "acGaCompEventLogAlarm" && (string)a["Component"] == "Virtual");

            // An event log record is an event: it goes to the EMS and the event log, not to the list.
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/eventLog/agent2.test",
                new { TimeCreated = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), EventId = 7, Description = "agent2 driver error", Level = "Error", Source = "disk", LogName = "System" }));
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(EventLogText().Contains("agent2 driver error"))));
            Assert.DoesNotContain(await _main.Alarms(), a => (string)a["Text"] == "agent2 driver error");
        }

        private string EventLogText()
        {
            string file = Path.Combine(_main.HostState, "eventlogs", "Application.jsonl");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public async Task AlarmIsMailedFromTheTemplate()
        {
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/smtpSettings",
                new { Host = "127.0.0.1", Port = _main.Smtp.Port, Email = "mainagent@test", Passward = "secret", IsEnabled = true, Recips = "ops@test", Template = "AIM" }));
            JToken smtp = await _main.Get(_main.Acs, "api/smtpSettings");
            Assert.Equal(_main.Smtp.Port, (int)smtp["Port"]);
            await Task.Delay(500);

            await Register("agent3.test");
            await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/general/agent3.test", new { General = new[] { new { Name = "acGaCompPcGenAlarm", Source = "D:", Text = "mailed alarm", Severity = "Critical", AlarmTime = DateTime.Now } } });

            var mail = _main.Smtp.WaitForMessage(m => m.Body.Contains("mailed alarm"), TimeSpan.FromSeconds(20));
            Assert.NotNull(mail);
            Assert.Equal("Critical alarm Component performance counter alarm on ", mail.Subject.Substring(0, mail.Subject.LastIndexOf(' ') + 1));
            Assert.Contains("ops@test", mail.Recipients);
            Assert.Equal("mainagent@test", mail.User);
            Assert.Contains("version 7.2", mail.Body);
        }

        [Fact]
        public async Task RunningAgentRegistersPostsAndIsReachedThroughMainAgent()
        {
            string fqdn = _main.MachineFqdn;
            // Raised on the agent while MainAgent was down: it arrives with the pull after the start.
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => ((string)a["Source"]).EndsWith("% Processor Time/_Total")) != null));
            // Sent by the admin application at the start, passed on to the agent.
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(_main.Agent.MonitorConfig().Contains("AB12"))));

            _main.Agent.SetServiceStatus("Stopped");
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => ((string)a["Source"]).EndsWith("/AgentSvc")) != null));
            JToken services = await _main.Get(_main.Acs, $"api/windowServiceStatus/windowServiceStatus/{fqdn}");
            Assert.Equal("AgentSvc", (string)services.Single()["Name"]);

            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/windowServiceStatus", new { AgentFQDN = fqdn, Service = "AgentSvc", StartService = true }));
            Assert.Equal("Running", _main.Agent.ServiceStatus());
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => ((string)a["Source"]).EndsWith("/AgentSvc")) == null));
        }

        [Fact]
        public async Task KeepAliveRaisesAndClearsTheUnreachableAlarm()
        {
            string text = $"Unable to connect to client agent on {_main.MachineFqdn}";
            _main.Agent.Stop();
            try
            {
                Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Text"] == text) != null));
            }
            finally
            {
                _main.Agent.Start();
                _main.Agent.WaitUntilAnswering();
            }
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Text"] == text) == null));
            // The restarted agent registers again with its system information.
            Assert.True(await MainAgentFixture.WaitFor(async () => (await _main.Get(_main.Acs, "api/adminInfo/systemComponents"))
                .Any(c => (string)c["fqdn"] == _main.MachineFqdn && (string)c["comp_version"] != null)));
        }

        [Fact]
        public async Task AdminAlarmsArePolledPostedAndClearedAndItsOutageIsAnAlarm()
        {
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Text"] == "link down") != null));
            Assert.Equal("SN1234567", DBUtils.GetSettingByName(DbDefs.SerialNumberKey));

            var alarm = new { Name = "acGaCompPcGenAlarm", Type = "Alarm", Severity = "Minor", Source = "Fan", Text = "fan slow", AlarmTime = DateTime.Now.ToString() };
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/alarms", new { Alarms = new[] { alarm } }));
            Assert.Equal("SBA\\Fan", (string)(await Alarm(a => (string)a["Text"] == "fan slow"))["Source"]);
            await _main.Send(_main.Acs, HttpMethod.Post, "api/alarms", new { Alarms = new[] { new { alarm.Name, alarm.Type, Severity = "Cleared", alarm.Source, alarm.Text, alarm.AlarmTime } } });
            Assert.Null(await Alarm(a => (string)a["Text"] == "fan slow"));

            _main.Admin.State.Refuse = true;
            try
            {
                Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => ((string)a["Text"]).EndsWith("Web Admin")) != null));
            }
            finally
            {
                _main.Admin.State.Refuse = false;
            }
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => ((string)a["Text"]).EndsWith("Web Admin")) == null));
        }

        [Fact]
        public async Task RestartOfTheApplicationIsAnEvent()
        {
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/adminInfo/restart", null));
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(EventLogText().Contains("Component SBA restarted"))));
        }

        [Fact]
        public async Task SettingsAreSavedReadBackAndActedOn()
        {
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/accessSettings", new { LoginUrl = "https://branch.test/login" }));
            Assert.Equal("https://branch.test/login", (string)(await _main.Get(_main.Acs, "api/accessSettings"))["LoginUrl"]);
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/adminInfo", new { SystemName = " branch1 ", Location = "lab" }));
            JToken info = await _main.Get(_main.Acs, "api/adminInfo");
            Assert.Equal("branch1", (string)info["SystemName"]);
            Assert.Equal("lab", (string)info["Location"]);

            Assert.Equal(HttpStatusCode.InternalServerError, await _main.Send(_main.Acs, HttpMethod.Post, "api/emsSettings", new { EmsTrapPort = 162 }));
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/emsSettings",
                new { EmsAddress = "127.0.0.1", EmsTrapPort = MainAgentFixture.FreePort(), EmsKeepAlivePort = MainAgentFixture.FreePort(), SnmpProtocol = "V2", CommunityRead = "public", CommunityWrite = "private", ManagedSBC = false }));
            Assert.Equal("V2", (string)(await _main.Get(_main.Acs, "api/emsSettings"))["SnmpProtocol"]);
            // The serial number came from the admin application, so SNMP starts now.
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(Application.isSnmpInitilized)));

            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/licenseManager",
                new { LicenseManagerAddress = "127.0.0.1", EmsPort = _main.License.Port, UserName = "pooluser", Password = "poolpass", Enable = 1 }));
            Assert.Equal("pooluser", (string)(await _main.Get(_main.Acs, "api/licenseManager"))["UserName"]);
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(_main.License.Requests.Any(r => r.User == "pooluser"))));
            // The licence pool server refuses: the licence is not granted.
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Name"] == "acLicensePoolInfraAlarm") != null));
        }

        [Fact]
        public async Task ManagedSbcIsPolledForItsAlarms()
        {
            _main.Sbc.State.SerialNumber = "SBC0001";
            _main.Sbc.State.Alarms = new List<SbcAlarm> { new SbcAlarm { Id = 7, Oid = "1.3.6.1.4.1.5003.9.10.1.21.2.0.1", Severity = "Major", Source = "Board#1", Description = "sbc fan alarm", Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } };
            await _main.Send(_main.Acs, HttpMethod.Post, "api/adminInfo/sbc", new { SbcUser = "admin", SbcPassword = "admin" });
            var ems = new { EmsAddress = "127.0.0.1", EmsTrapPort = MainAgentFixture.FreePort(), EmsKeepAlivePort = MainAgentFixture.FreePort(), SnmpProtocol = "V2", CommunityRead = "public", CommunityWrite = "private", ManagedSBC = true };
            await _main.Send(_main.Acs, HttpMethod.Post, "api/emsSettings", ems);
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(Application.isSnmpInitilized)));
            await _main.Send(_main.Acs, HttpMethod.Post, "api/emsSettings", ems);

            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Text"] == "sbc fan alarm") != null));
            Assert.Contains(await _main.Get(_main.Acs, "api/adminInfo/systemComponents"), c => (string)c["name"] == "SBC" && (string)c["serial_num"] == "SBC0001");

            _main.Sbc.State.Alarms = new List<SbcAlarm>();
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Text"] == "sbc fan alarm") == null));
        }

        [Fact]
        public async Task EventBurstRaisesTheDroppedAlarmAndSuppressionDropsRepeats()
        {
            await Register("agent4.test");
            var burst = Enumerable.Range(0, 30).Select(i => _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/eventLog/agent4.test",
                new { TimeCreated = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), EventId = 100 + i, Description = "burst " + i, Level = "Error", Source = "app", LogName = "Application" }));
            await Task.WhenAll(burst);
            Assert.True(await MainAgentFixture.WaitFor(async () => await Alarm(a => (string)a["Name"] == "acGaCompEventViewerDropped") != null));

            AppConfig.Instance.SystemConfig.eventSuppressionMode = 1;
            try
            {
                await Task.Delay(1500);
                for (int i = 0; i < 2; i++)
                {
                    await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/eventLog/agent4.test",
                        new { TimeCreated = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), EventId = 55, Description = "repeated event", Level = "Error", Source = "app", LogName = "Security" });
                }
                Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(EventLogText().Contains("repeated event"))));
                await Task.Delay(500);
                Assert.Single(EventLogText().Split('\n'), line => line.Contains("repeated event"));
            }
            finally
            {
                AppConfig.Instance.SystemConfig.eventSuppressionMode = 0;
            }
        }

        [Fact]
        public async Task OAuthGivesAStandInAdministratorATokenThatRefreshes()
        {
            using HttpClient client = new HttpClient { BaseAddress = _main.Agents.BaseAddress };
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("api/alarms/general/x", new StringContent("{\"General\":[]}", System.Text.Encoding.UTF8, "application/json"))).StatusCode);

            async Task<HttpResponseMessage> Token(params (string, string)[] form)
            {
                return await client.PostAsync("api/oauth-token", new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
            }

            HttpResponseMessage granted = await Token(("grant_type", "password"), ("username", ".\\admin"), ("password", "admin"));
            Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
            JToken token = JToken.Parse(await granted.Content.ReadAsStringAsync());
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/alarms/general/x", new StringContent("{\"General\":[]}", System.Text.Encoding.UTF8, "application/json"))).StatusCode);

            HttpResponseMessage refreshed = await Token(("grant_type", "refresh_token"), ("refresh_token", (string)token["refresh_token"]), ("username", ".\\admin"));
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            Assert.NotNull((string)JToken.Parse(await refreshed.Content.ReadAsStringAsync())["access_token"]);

            Assert.Equal(HttpStatusCode.BadRequest, (await Token(("grant_type", "password"), ("username", ".\\admin"), ("password", "wrong"))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Token(("grant_type", "password"), ("username", ".\\operator"), ("password", "operator"))).StatusCode);
        }
    }
}
