using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xunit;

namespace TeamsSbaConfig.Tests
{
    /// <summary>
    /// One test a job of TeamsSbaConfig, through its REST server as a client reaches it; the scripts
    /// are the stand-ins of stubs/Scripts/TeamsSbaConfig over the host state of the fixture.
    /// </summary>
    [Collection("TeamsSbaConfig")]
    public class TeamsSbaConfigJobsTests
    {
        private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post;
        private readonly TeamsSbaConfigFixture _sba;

        public TeamsSbaConfigJobsTests(TeamsSbaConfigFixture sba)
        {
            _sba = sba;
        }

        private string ReportPath(string name)
        {
            return Path.Combine(_sba.Folder, name + ".html");
        }

        private object Report(string name)
        {
            return new { Report = ReportPath(name) };
        }

        [Fact]
        public async Task TokensAreIssuedAndRefreshedForLocalAdministratorsOnly()
        {
            JObject token = await _sba.RequestToken(".", "admin", "admin");
            Assert.Equal("bearer", (string)token["token_type"]);
            var refresh = await new HttpClient().PostAsync(new Uri(_sba.BaseUrl, "api/token/refresh"),
                TeamsSbaConfigFixture.Json(new { Domain = ".", Username = "admin", RefreshToken = (string)token["refresh_token"] }));
            Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
            string refreshed = (string)JObject.Parse(await refresh.Content.ReadAsStringAsync())["access_token"];

            var client = new HttpClient { BaseAddress = _sba.BaseUrl };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
            Assert.Equal(HttpStatusCode.OK, (await _sba.Send(Get, "api/serverConfig/psRemoting", client: client)).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _sba.Send(Get, "api/serverConfig/psRemoting", client: new HttpClient { BaseAddress = _sba.BaseUrl })).Status);
            await _sba.RequestToken(".", "admin", "wrong", HttpStatusCode.Forbidden);
            await _sba.RequestToken(".", "operator", "operator", (HttpStatusCode)499);
        }

        [Fact]
        public async Task ServerConfigScriptsChangeTheHost()
        {
            Assert.False((bool)(await _sba.Ok(Get, "api/serverConfig/pendingRestart"))["Result"]["RebootPending"]);
            Assert.False((bool)(await _sba.Ok(Get, "api/serverConfig/domain"))["Result"]["PartOfDomain"]);
            var join = new { DomainName = "localhost", UserName = "LOCALHOST\\joiner", UserPassword = "x" };
            Assert.True((bool)(await _sba.Ok(Post, "api/serverConfig/domain/join", join))["Result"]["HasSucceeded"]);
            Assert.Equal("localhost", (string)(await _sba.Ok(Get, "api/serverConfig/domain"))["Result"]["Domain"]);
            JToken ad = (await _sba.Ok(Post, "api/serverConfig/activeDirectory/computer",
                new { ComputerName = Environment.MachineName, DomainName = "localhost", UserName = "u", UserPassword = "x" }))["Result"];
            Assert.Equal($"CN={Environment.MachineName},CN=Computers,DC=localhost", (string)ad["Path"]);
            Assert.Equal("sba01", (string)(await _sba.Ok(Post, "api/serverConfig/computer/rename", new { NewName = "sba01" }))["Result"]["NewComputerName"]);
            JToken pending = (await _sba.Ok(Get, "api/serverConfig/pendingRestart"))["Result"];
            Assert.True((bool)pending["PendComputerRename"] && (bool)pending["RebootPending"]);
            await _sba.Ok(Post, "api/serverConfig/domain/remove", new { });
            Assert.False((bool)(await _sba.Ok(Get, "api/serverConfig/domain"))["Result"]["PartOfDomain"]);

            await _sba.Ok(Post, "api/serverConfig/password", "n3w-pw");
            await _sba.RequestToken(".", "Administrator", "n3w-pw");

            await _sba.Ok(Post, "api/serverConfig/remoteDesktop/enable");
            Assert.True((bool)(await _sba.Ok(Get, "api/serverConfig/remoteDesktop"))["Result"]);
            await _sba.Ok(Post, "api/serverConfig/remoteDesktop/disable");
            Assert.False((bool)(await _sba.Ok(Get, "api/serverConfig/remoteDesktop"))["Result"]);
            var anonymous = new HttpClient { BaseAddress = _sba.BaseUrl };
            Assert.Equal("Any", (string)(await _sba.Send(Get, "api/serverConfig/remoteDesktopWhiteList", client: anonymous)).Body["Result"]["RemoteAddress"][0]);
            await _sba.Ok(Post, "api/serverConfig/remoteDesktopWhiteList/enable", new { RemoteAddress = new[] { "10.1.0.0/16", "192.168.1.5" } });
            JToken whiteList = (await _sba.Ok(Get, "api/serverConfig/remoteDesktopWhiteList"))["Result"];
            Assert.True((bool)whiteList["Enabled"]);
            Assert.Equal(new[] { "10.1.0.0/16", "192.168.1.5" }, whiteList["RemoteAddress"].Values<string>());
            Assert.True((bool)(await _sba.Send(Get, "api/serverConfig/remoteDesktopWhiteList/check?ipAddress=10.1.7.8", client: anonymous)).Body);
            Assert.False((bool)await _sba.Ok(Get, "api/serverConfig/remoteDesktopWhiteList/check?ipAddress=10.2.7.8"));

            await _sba.Ok(Post, "api/serverConfig/psRemoting/enable");
            Assert.True((bool)(await _sba.Ok(Get, "api/serverConfig/psRemoting"))["Result"]);
            await _sba.Ok(Post, "api/serverConfig/psRemoting/disable");
            Assert.False((bool)(await _sba.Ok(Get, "api/serverConfig/psRemoting"))["Result"]);
        }

        [Fact]
        public async Task ActivationBringsUpTheLocalStoreAndServices()
        {
            Assert.True((bool)(await _sba.Ok(Get, "api/activation/managementConnection"))["ResultProperties"][0]["ReadOnly"]);
            Assert.Equal(HttpStatusCode.NotImplemented, (await _sba.Send(Get, "api/activation/topology/test")).Status);
            await _sba.Ok(Post, "api/activation/topology");
            string fqdn = (string)(await _sba.Ok(Get, "api/activation/topology/test"))["Result"]["Fqdn"];

            JToken test = await _sba.Ok(Post, "api/activation/database/registrar/test", Report("dbtest"));
            Assert.All(test["Results"], db => Assert.False((bool)db["Succeed"]));
            Assert.Contains("rtcxds", File.ReadAllText((string)test["Report"]));
            await _sba.Ok(Post, "api/activation/database/registrar/install", Report("install"));
            Assert.All((await _sba.Ok(Post, "api/activation/database/registrar/test", Report("dbtest")))["Results"], db => Assert.True((bool)db["Succeed"]));
            await _sba.Ok(Post, "api/activation/database/lyss/install", Report("install"));
            await _sba.Ok(Post, "api/activation/database/lyss/uninstall", Report("uninstall"));

            Assert.False((bool)(await _sba.Ok(Post, "api/activation/replica/test", Report("replica")))["ResultProperties"][0]["Enabled"]);
            await _sba.Ok(Post, "api/activation/replica/enable", Report("replica"));
            Assert.False((bool)(await _sba.Ok(Post, "api/activation/computer/test", Report("computer")))["ResultProperties"][0]["Enabled"]);
            await _sba.Ok(Post, "api/activation/computer/enable", Report("computer"));
            Assert.True((bool)(await _sba.Ok(Post, "api/activation/computer/test", Report("computer")))["ResultProperties"][0]["Enabled"]);
            JToken replication = (await _sba.Ok(Get, "api/activation/replication"))["Result"];
            Assert.True((bool)replication["UpToDate"]);
            Assert.Equal(fqdn, (string)replication["ReplicaFqdn"]);

            await _sba.Ok(Post, "api/activation/service/start", Report("services"));
            await _sba.Ok(Post, "api/activation/service/RTCMEDSRV/stop", Report("services"));
            JToken services = (await _sba.Ok(Post, "api/activation/service", Report("services")))["Results"];
            Assert.Equal(4, services.Count());
            Assert.Equal(1, (int)services.Single(s => (string)s["Name"] == "RTCMEDSRV")["Status"]);
            Assert.Equal(4, (int)(await _sba.Ok(Post, "api/activation/service/RTCSRV", Report("services")))["Result"]["Status"]);
            await _sba.Ok(Post, "api/activation/service/RTCMEDSRV/start", Report("services"));
            Assert.Equal(4, (int)(await _sba.Ok(Post, "api/activation/service/RTCMEDSRV", Report("services")))["Result"]["Status"]);
            await _sba.Ok(Post, "api/activation/service/stop", Report("services"));
            Assert.All((await _sba.Ok(Post, "api/activation/service", Report("services")))["Results"], s => Assert.Equal(1, (int)s["Status"]));
        }

        [Fact]
        public async Task CertificatesAreRequestedIssuedImportedAndAssigned()
        {
            Assert.False(string.IsNullOrEmpty((string)(await _sba.Ok(Get, "api/certLocal/sipDomains"))["Results"][0]["Name"]));
            var request = new { Report = ReportPath("cert"), CA = "dc.example\\Issuing CA", ExtraDomains = new[] { "sip.example.com" } };
            Assert.Equal(1, (int)(await _sba.Ok(Post, "api/certLocal/new", request))["Result"]["RequestId"]);
            Assert.Equal(2, (int)(await _sba.Ok(Post, "api/certLocal/new", request))["Result"]["RequestId"]);
            await _sba.Ok(Post, "api/certLocal/pending/clear/2", Report("cert"));
            Assert.Equal(new[] { 1 }, (await _sba.Ok(Post, "api/certLocal/pending/list", Report("cert")))["Results"].Select(r => (int)r["RequestId"]));
            JToken issued = (await _sba.Ok(Post, "api/certLocal/pending/process", Report("cert")))["Result"];
            Assert.Equal("Issued", (string)issued["RequestStatus"]);
            await _sba.Ok(Post, "api/certLocal/pending/clear", Report("cert"));
            Assert.Empty((await _sba.Ok(Post, "api/certLocal/pending/list", Report("cert")))["Results"]);

            await _sba.Ok(Post, "api/certLocal/assign", new { Report = ReportPath("cert"), Thumbprint = (string)issued["Thumbprint"] });
            JToken assigned = (await _sba.Ok(Post, "api/certLocal/get", Report("cert")))["Result"];
            Assert.Equal((string)issued["Thumbprint"], (string)assigned["Thumbprint"]);
            Assert.Contains("sip.example.com", assigned["AlternativeNames"].Values<string>());
            await _sba.Ok(Post, "api/certLocal/remove", Report("cert"));

            string selfSigned = (string)(await _sba.Ok(Post, "api/certLocal/selfSign", new { Subject = "sba.test", YearsTillExpired = 2, CertStoreLocation = "Cert:\\LocalMachine\\Root" }))["Result"];
            string stored = Path.Combine(_sba.HostState, "certificates", "LocalMachine", "Root", selfSigned + ".pfx");
            Assert.True(File.Exists(stored));
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", (string)(await _sba.Ok(Post, "api/certLocal/generateCsr", new { Subject = "sba.test" }))["Result"]);
            await _sba.Ok(Post, "api/certLocal/import", new { Path = stored });
            Assert.True(File.Exists(Path.Combine(_sba.HostState, "certificates", "LocalMachine", "My", selfSigned + ".pfx")));
            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => _sba.OvocPosts.Any(post => post.Path == "/api/certWhiteList"), 10));
        }

        [Fact]
        public async Task PerformanceCountersAreSampled()
        {
            JToken custom = (await _sba.Ok(Post, "api/perfcount/custom", new { SampleInterval = 1, Counter = new[] { "\\Memory\\Available MBytes", "\\No(such)\\Counter" } }))["Results"];
            Assert.True((double)custom.Single()["CookedValue"] > 0);
            File.WriteAllText(Path.Combine(_sba.HostState, "perfcounters.json"),
                @"[ { ""Category"": ""LS:MediationServer - Inbound Calls"", ""Counter"": ""- Current"", ""Instance"": ""_Total"", ""Value"": 7 },
                    { ""Category"": ""LS:SIP - Peers"", ""Counter"": ""SIP - Connections Active"", ""Instance"": ""Clients"", ""Value"": 12 } ]");
            Assert.Equal(7, (double)(await _sba.Ok(Post, "api/perfcount/mediation/calls", new { SampleInterval = 1 }))["Results"].Single()["CookedValue"]);
            Assert.Equal(12, (double)(await _sba.Ok(Post, "api/perfcount/registration/users", new { SampleInterval = 1 }))["Results"].Single()["CookedValue"]);
            Assert.Contains((await _sba.Ok(Post, "api/perfcount/khi", new { SampleInterval = 1 }))["Results"], c => ((string)c["Path"]).EndsWith("% processor time"));
        }

        [Fact]
        public async Task SystemInformationIsReported()
        {
            Assert.Equal(Environment.MachineName, (string)(await _sba.Ok(Get, "api/sysinfo"))["Result"]["Name"]);
            Assert.Equal("Unknown", (string)(await _sba.Ok(Get, "api/sysinfo/version"))["MicrosoftTeamsVersion"]);
            Assert.Equal(3, (int)(await _sba.Ok(Get, "api/sysinfo/systemType"))["SbaSystemType"]);
            Assert.Equal("Virtual", (string)(await _sba.Ok(Get, "api/sysinfo/adapterMap"))["Results"][0]["Hardware"]);
            Assert.Equal(Environment.ProcessorCount, (int)(await _sba.Ok(Get, "api/sysinfo/Win32_ComputerSystem"))["ResultProperties"][0]["NumberOfLogicalProcessors"]);

            JObject token = await _sba.RequestToken(Environment.MachineName, Environment.UserName, "pw");
            var client = new HttpClient { BaseAddress = _sba.BaseUrl };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            Assert.Equal(_sba.ProcessAccount, (string)(await _sba.Send(Get, "api/sysinfo/whoami", client: client)).Body);
        }

        [Fact]
        public async Task ScriptErrorsGive503WithTheLogsAndInvalidRequests400()
        {
            var (status, body) = await _sba.Send(Post, "api/serverConfig/domain/join", new { DomainName = "no-such-domain.invalid", UserName = "u", UserPassword = "x" });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Contains("no-such-domain.invalid", (string)body["ScriptLogs"]["Errors"][0]);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _sba.Send(Get, "api/sysinfo/Win32_NoSuchClass")).Status);

            Assert.Equal(HttpStatusCode.BadRequest, (await _sba.Send(Post, "api/serverConfig/domain/join", new { DomainName = "localhost" })).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await _sba.Send(Post, "api/activation/replica/test", new { Report = "relative.html" })).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await _sba.Send(Post, "api/certLocal/pending/list", new { })).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await _sba.Send(Post, "api/perfcount/custom", new { SampleInterval = 1, Counter = new[] { "Processor" } })).Status);
        }

        [Fact]
        public async Task LicenceAlarmAndRestartEventArePostedAndTheServiceIsWatched()
        {
            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => _sba.OvocPosts.Any(p => p.Path == "/api/adminInfo/restart"), 10));
            JToken licence = _sba.OvocPosts.Where(p => p.Path == "/api/alarms").Select(p => JObject.Parse(p.Body)["Alarms"][0])
                .First(a => (string)a["Name"] == "acTeamsSbaLicenseAlarm");
            Assert.Equal(5, (int)licence["Severity"]);

            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => _sba.OvocPosts.Any(p => p.Body.Contains("acTeamsSbaStatusAlarm")), 25));
            JToken status = JObject.Parse(_sba.OvocPosts.First(p => p.Body.Contains("acTeamsSbaStatusAlarm")).Body)["Alarms"][0];
            Assert.Equal("Teams SBA service status is Degraded", (string)status["Text"]);
            Assert.Equal(4, (int)status["Severity"]);
        }
    }
}
