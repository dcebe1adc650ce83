using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TeamsSbaConfig.Tests
{
    /// <summary>
    /// One test a job of TeamsSbaConfig that runs without scripts, through its REST server: WMI, the
    /// registry, the service control manager, the Windows tools (netsh, msiexec, scwcmd, batch files),
    /// certificate enrolment and the Teams SBA service, over the Windows host stand-ins of the fixture;
    /// and what the components did at start.
    /// </summary>
    [Collection("TeamsSbaConfig")]
    public class TeamsSbaConfigHostJobsTests
    {
        private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
        private readonly TeamsSbaConfigFixture _sba;

        public TeamsSbaConfigHostJobsTests(TeamsSbaConfigFixture sba)
        {
            _sba = sba;
        }

        private static IEnumerable<string> Addresses(JToken response)
        {
            return response["IPAddressAndSubnet"].Select(a => $"{a["IPAddress"]}/{a["IPSubnet"]}");
        }

        /// <summary>The status of a started program once it has exited.</summary>
        private async Task<JToken> Finished(JToken started)
        {
            JToken status = null;
            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => (bool)(status = _sba.Ok(Get, $"api/execute/{started["ProcessKey"]}").Result)["HasExited"], 60));
            return status;
        }

        [Fact]
        public async Task StartNamesTheAdaptersAppliesSbaInfoAndTheInternalNetworkAndPushesTheCertificate()
        {
            Assert.Equal(new[] { "External", "Internal" }, (await _sba.Ok(Get, "api/network")).Select(a => (string)a["NetConnectionID"]));

            string sbaInfo = Path.Combine(_sba.HostState, "ProConnect", "Task", "sba.info");
            Assert.True(File.Exists(sbaInfo + ".DONE") && !File.Exists(sbaInfo));
            string[] netsh = File.ReadAllLines(Path.Combine(_sba.HostState, "netsh.log"));
            Assert.Contains("netsh interface ip set address External static 198.51.100.10 255.255.255.0 198.51.100.1", netsh);
            Assert.Contains("netsh interface ip set dns External static 198.51.100.53", netsh);

            JToken internalNetwork = (await _sba.Ok(Get, "api/internalPrivateNetwork"))["Result"];
            Assert.Equal(new[] { "198.51.100.130", "255.255.255.0", "4021", "Internal" },
                new[] { "IpAddress", "IpNetmask", "VlanId", "LogicalAdapterName" }.Select(p => (string)internalNetwork[p]));
            await _sba.Ok(Post, "api/internalPrivateNetwork", new { IpAddress = "198.51.100.131", IpNetmask = "255.255.255.128", VlanId = 12, PingIpAddress = "127.0.0.1" });
            internalNetwork = (await _sba.Ok(Get, "api/internalPrivateNetwork"))["Result"];
            Assert.Equal("198.51.100.131", (string)internalNetwork["IpAddress"]);
            Assert.Equal(12, (int)internalNetwork["VlanId"]);

            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => _sba.TeamsSba.State.Basic["clientCertificateThumbprints"] is JsonArray, 30));
            string thumbprint = (string)_sba.TeamsSba.State.Basic["clientCertificateThumbprints"][0];
            Assert.True(File.Exists(Path.Combine(_sba.HostState, "certificates", "LocalMachine", "My", thumbprint + ".pfx")));
            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => _sba.OvocPosts.Any(p => p.Path == "/api/certWhiteList" && p.Body.Contains(thumbprint)), 10));
        }

        [Fact]
        public async Task NetworkAdaptersAreConfiguredWithWmiAndNetsh()
        {
            Assert.Equal("00:15:5D:0A:01:02", (string)(await _sba.Ok(Get, "api/network/2"))["MACAddress"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await _sba.Send(Get, "api/network/9")).Status);
            await _sba.Ok(Post, "api/network/1/disable");
            Assert.True((bool)(await _sba.Ok(Get, "api/network/1"))["IsDisabled"]);
            await _sba.Ok(Post, "api/network/1/enable");
            Assert.False((bool)(await _sba.Ok(Get, "api/network/1"))["IsDisabled"]);

            await _sba.Ok(Post, "api/network/1/ip4/address", new { IpAddresses = new[] { "192.0.2.30", "192.0.2.31" }, IpSubnets = new[] { "255.255.255.0", "255.255.0.0" } });
            Assert.Equal(new[] { "192.0.2.30/255.255.255.0", "192.0.2.31/255.255.0.0" }, Addresses(await _sba.Ok(Get, "api/network/1/ip4/address")));
            await _sba.Ok(Post, "api/network/1/ip4/gateway", new { Ip4Addresses = new[] { "192.0.2.254" } });
            Assert.Equal(new[] { "192.0.2.254" }, (await _sba.Ok(Get, "api/network/1/ip4/gateway"))["DefaultIPGateway"].Values<string>());
            await _sba.Ok(Post, "api/network/1/ip4/dns", new { Ip4Addresses = new[] { "192.0.2.53" } });
            Assert.Equal(new[] { "192.0.2.53" }, (await _sba.Ok(Get, "api/network/1/ip4/dns"))["DNSServerSearchOrder"].Values<string>());
            await _sba.Ok(Post, "api/network/1/ip4/dns/dhcp");
            Assert.Empty((await _sba.Ok(Get, "api/network/1/ip4/dns"))["DNSServerSearchOrder"]);
            await _sba.Ok(Post, "api/network/1/ip4/dhcp");
            Assert.True((bool)(await _sba.Ok(Get, "api/network/1"))["DHCPEnabled"]);

            await _sba.Ok(Post, "api/network/1/ip4/simpleConfig", new { DhcpAddress = false, IpAddress = "192.0.2.40", IpSubnet = "255.255.255.0", DefaultGateway = "192.0.2.1", DhcpDns = false, DnsServers = new[] { "192.0.2.2", "192.0.2.3" } });
            JToken adapter = await _sba.Ok(Get, "api/network/1");
            Assert.False((bool)adapter["DHCPEnabled"]);
            Assert.Equal(new[] { "192.0.2.40/255.255.255.0" }, Addresses(adapter["IP4Configuration"]));
            Assert.Equal(new[] { "192.0.2.1" }, adapter["IP4Configuration"]["DefaultIPGateway"].Values<string>());
            Assert.Equal(new[] { "192.0.2.2", "192.0.2.3" }, adapter["IP4Configuration"]["DNSServerSearchOrder"].Values<string>());
            await _sba.Ok(Post, "api/network/externalIpConfig", new { ip_address = "192.0.2.50", subnet_mask = "255.255.255.0", default_gateway = "192.0.2.1", dns_server = "192.0.2.2" });
            Assert.Equal(new[] { "192.0.2.50/255.255.255.0" }, Addresses(await _sba.Ok(Get, "api/network/1/ip4/address")));

            await _sba.Ok(Post, "api/network/1/ip6/address", new { IpAddresses = new[] { "2001:db8::10" }, IpSubnets = new[] { "64" } });
            await _sba.Ok(Post, "api/network/1/ip6/address", new { IpAddresses = new[] { "2001:db8::11" }, IpSubnets = new[] { "64" } });
            Assert.Equal(new[] { "fe80::215:5dff:fe0a:101/64", "2001:db8::11/64" }, Addresses(await _sba.Ok(Get, "api/network/1/ip6/address")));
            await _sba.Ok(Post, "api/network/1/ip6/gateway", new { Ip6Addresses = new[] { "2001:db8::1" } });
            Assert.Equal(new[] { "2001:db8::1" }, (await _sba.Ok(Get, "api/network/1/ip6/gateway"))["DefaultIPGateway"].Values<string>());
            await _sba.Ok(Post, "api/network/1/ip6/dns", new { Ip6Addresses = new[] { "2001:db8::53" } });
            Assert.Equal(new[] { "2001:db8::53" }, (await _sba.Ok(Get, "api/network/1/ip6/dns"))["DNSServerSearchOrder"].Values<string>());
            await _sba.Ok(Post, "api/network/1/ip6/dns/auto");
            Assert.Empty((await _sba.Ok(Get, "api/network/1/ip6/dns"))["DNSServerSearchOrder"]);
            await _sba.Ok(Post, "api/network/1/ip6/auto");
            Assert.Equal(new[] { "fe80::215:5dff:fe0a:101/64" }, Addresses(await _sba.Ok(Get, "api/network/1/ip6/address")));
            Assert.Empty((await _sba.Ok(Get, "api/network/1/ip6/gateway"))["DefaultIPGateway"]);
        }

        [Fact]
        public async Task ServicesAreListedStoppedAndStarted()
        {
            Assert.Contains(await _sba.Ok(Get, "api/services"), s => (string)s["Name"] == "REPLICA");
            Assert.Equal(new[] { "SNMP" }, (await _sba.Ok(Get, "api/services?name=snmp&name=NoSuch")).Select(s => (string)s["Name"]));
            Assert.Equal(1, (int)(await _sba.Ok(Post, "api/services/SNMP/stop"))["Status"]);
            Assert.Equal(1, (int)(await _sba.Ok(Get, "api/services/SNMP"))["Status"]);
            Assert.Equal(4, (int)(await _sba.Ok(Post, "api/services/SNMP/start"))["Status"]);
        }

        [Fact]
        public async Task LocalDatabasesAndSetupPackagesAreInstalled()
        {
            Assert.Equal(@"C:\Program Files\Microsoft SQL Server\130\Setup Bootstrap\Log", (string)await _sba.Ok(Get, "api/sbaSetup/SqlLogDir"));
            foreach (string database in new[] { "RtcLocalDb", "LyncLocalDb" })
            {
                Assert.Equal(HttpStatusCode.NotImplemented, (await _sba.Send(Get, "api/sbaSetup/" + database)).Status);
                Assert.Equal(0, (int)(await Finished(await _sba.Ok(Post, "api/sbaSetup/" + database)))["ExitCode"]);
                Assert.Equal("Running", (string)(await _sba.Ok(Get, "api/sbaSetup/" + database))["ServiceStatus"]);
                Assert.Equal(HttpStatusCode.NotAcceptable, (await _sba.Send(Post, "api/sbaSetup/" + database)).Status);
            }
            JToken rtc = await _sba.Ok(Get, "api/sql/rtclocal");
            Assert.Equal(new[] { "MSSQL$RTCLOCAL", "13.0.5026.0", "Express Edition (64-bit)" }, new[] { "ServiceName", "Version", "Edition" }.Select(p => (string)rtc[p]));
            Assert.Equal(new[] { "LYNCLOCAL", "RTCLOCAL" }, (await _sba.Ok(Get, "api/sql")).Select(i => (string)i["Name"]).OrderBy(n => n));
            await _sba.Ok(Post, "api/services/MSSQL$LYNCLOCAL/stop");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _sba.Send(Get, "api/sbaSetup/LyncLocalDb")).Status);
            Assert.Equal(HttpStatusCode.NotAcceptable, (await _sba.Send(Post, "api/sbaSetup/LyncLocalDb")).Status);
            Assert.Equal("Running", (string)(await _sba.Ok(Get, "api/sql/LYNCLOCAL"))["ServiceStatus"]);

            Assert.True((bool)(await _sba.Ok(Get, "api/sbaSetup/ocsCore"))["IsDeployed"]);
            Assert.False((bool)(await _sba.Ok(Get, "api/sbaSetup/mediationServer"))["IsDeployed"]);
            Assert.Equal("5.0.8308.0", (string)(await _sba.Ok(Get, "api/sbaSetup/ucma"))["MsiVersion"]);
            var log = new { InstallLog = Path.Combine(_sba.Folder, "server.log") };
            Assert.Equal(0, (int)(await Finished(await _sba.Ok(Post, "api/sbaSetup/server/install", log)))["ExitCode"]);
            Assert.Contains("Installation completed successfully", File.ReadAllText(log.InstallLog));
            JToken server = await _sba.Ok(Get, "api/sbaSetup/server");
            Assert.True((bool)server["IsDeployed"]);
            Assert.Equal("6.0.9319.0", (string)server["InstalledVersion"]);
            Assert.Equal(HttpStatusCode.NotAcceptable, (await _sba.Send(Post, "api/sbaSetup/server/install", log)).Status);
            await Finished(await _sba.Ok(Post, "api/sbaSetup/server/uninstall", log));
            Assert.False((bool)(await _sba.Ok(Get, "api/sbaSetup/server"))["IsDeployed"]);

            Assert.Equal(0, (int)(await Finished(await _sba.Ok(Post, "api/sbaSetup/test")))["ExitCode"]);
        }

        [Fact]
        public async Task CertificateRequestsAreSignedByTheCertificationAuthority()
        {
            await _sba.Ok(Delete, "api/certServices/pending");
            string ca = (string)(await _sba.Ok(Get, "api/certLocal/ca"))["CaArray"][0];
            string caFile = Path.Combine(_sba.Folder, "ca.pem"), issuedFile = Path.Combine(_sba.Folder, "issued.pem");
            await _sba.Ok(Post, "api/certServices/caCert", new { CA = ca, OutputFullPath = caFile });
            using var caCertificate = X509Certificate2.CreateFromPem(File.ReadAllText(caFile));
            using var key = RSA.Create(2048);
            string csr = new CertificateRequest("CN=sba.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();

            var request = new { CA = ca, CSR = csr, OutputFullPath = issuedFile };
            Assert.Equal(3, (int)(await _sba.Ok(Post, "api/certServices/csr", request))["CertificateSignResult"]);
            using (var issued = X509Certificate2.CreateFromPem(File.ReadAllText(issuedFile)))
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                Assert.Equal("CN=sba.test", issued.Subject);
                Assert.True(chain.Build(issued));
            }

            string authority = Path.Combine(_sba.HostState, "certsrv", ca.Split('\\')[1]);
            File.WriteAllText(Path.Combine(authority, "ca.json"), @"{ ""PendRequests"": true }");
            try
            {
                int first = (int)(await _sba.Ok(Post, "api/certServices/csr", request))["PendingRequestId"];
                int second = (int)(await _sba.Ok(Post, "api/certServices/csr", request))["PendingRequestId"];
                Assert.Equal(new[] { first, second }, (await _sba.Ok(Get, "api/certServices/pending")).Select(p => (int)p["RequestId"]).OrderBy(id => id));
                var retrieve = new { OutputFullPath = Path.Combine(_sba.Folder, "retrieved.pem") };
                Assert.Equal(5, (int)(await _sba.Ok(Post, $"api/certServices/pending/{first}/retrieve", retrieve))["CertificateSignResult"]);
                Assert.Equal(ca, (string)(await _sba.Ok(Get, $"api/certServices/pending/{first}"))["CA"]);

                string pendingRequest = Path.Combine(authority, "requests", first + ".json");
                File.WriteAllText(pendingRequest, File.ReadAllText(pendingRequest).Replace(@"""Pending""", @"""Issued"""));
                Assert.Equal(3, (int)(await _sba.Ok(Post, $"api/certServices/pending/{first}/retrieve", retrieve))["CertificateSignResult"]);
                using (var retrieved = X509Certificate2.CreateFromPem(File.ReadAllText(retrieve.OutputFullPath)))
                {
                    Assert.Equal(caCertificate.Subject, retrieved.Issuer);
                }
                Assert.Equal(HttpStatusCode.NotFound, (await _sba.Send(Get, $"api/certServices/pending/{first}")).Status);
                await _sba.Ok(Delete, $"api/certServices/pending/{second}");
                Assert.Empty(await _sba.Ok(Get, "api/certServices/pending"));
            }
            finally
            {
                File.Delete(Path.Combine(authority, "ca.json"));
            }
        }

        [Fact]
        public async Task TeamsSbaServiceSettingsAndDiagnosticsGoThroughTheService()
        {
            // The secure settings need the self-signed client certificate the start pushes to the service.
            Assert.True(await TeamsSbaConfigFixture.WaitFor(() => _sba.TeamsSba.State.Basic["clientCertificateThumbprints"] is JsonArray, 30));
            JToken basic = await _sba.Ok(Get, "api/teamsSbaService/basic");
            basic["sipPort"] = 5061;
            await _sba.Ok(Put, "api/teamsSbaService/basic", basic);
            Assert.Equal(5061, (int)_sba.TeamsSba.State.Basic["sipPort"]);

            await _sba.Ok(Put, "api/teamsSbaService/general", new { tenantId = "tenant-1", region = "emea" });
            Assert.Equal("emea", (string)(await _sba.Ok(Get, "api/teamsSbaService/general"))["region"]);
            await _sba.Ok(Put, "api/teamsSbaService/logger", new { level = "debug" });
            Assert.Equal("debug", (string)(await _sba.Ok(Get, "api/teamsSbaService/logger"))["level"]);
            Assert.Equal("tenant-1", (string)_sba.TeamsSba.State.General["tenantId"]);
            await _sba.Ok(Put, "api/teamsSbaService/secure", new { clientSecret = "s3cret" });
            Assert.Equal("s3cret", (string)_sba.TeamsSba.State.Secure["clientSecret"]);

            Assert.Equal("Active", (string)(await _sba.Ok(Get, "api/teamsSbaService/state"))["state"]);
            _sba.TeamsSba.State.Registrations["alice"] = new Dictionary<string, JsonObject> { ["r1"] = new JsonObject { ["registrationId"] = "r1", ["nodeId"] = "n1" } };
            Assert.Equal("n1", (string)(await _sba.Ok(Get, "api/teamsSbaService/registrations"))["data"]["alice"]["r1"]["nodeId"]);
            _sba.TeamsSba.State.Users.Add(new JsonObject { ["userId"] = "1", ["sipUri"] = "sip:alice@sba.test", ["lastActiveTime"] = DateTime.Now.AddHours(-1).ToString("o") });
            _sba.TeamsSba.State.Users.Add(new JsonObject { ["userId"] = "2", ["sipUri"] = "sip:bob@sba.test", ["lastActiveTime"] = DateTime.Now.AddDays(-3).ToString("o") });
            JToken users = await _sba.Ok(Get, "api/teamsSbaService/users");
            Assert.Equal(2, (int)users["TotalUsers"]);
            Assert.Equal(new[] { "sip:alice@sba.test" }, users["Users"].Select(u => (string)u["sipUri"]));
        }

        [Fact]
        public async Task ServerSettingsChangeTheHostWithoutScripts()
        {
            await _sba.Ok(Post, "api/serverConfig/restart");
            Assert.Contains("planned restart", File.ReadAllText(Path.Combine(_sba.HostState, "restarts.log")));
            await _sba.Ok(Post, "api/serverConfig/dateTime?yyyyMMddHHmmss=20300101120000");
            Assert.Equal(new DateTime(2030, 1, 1, 12, 0, 0), (DateTime)JObject.Parse(File.ReadAllText(Path.Combine(_sba.HostState, "clock.json")))["LocalTime"]);
            Assert.Equal(HttpStatusCode.InternalServerError, (await _sba.Send(Post, "api/serverConfig/dateTime?yyyyMMddHHmmss=2030")).Status);

            string zone = TimeZoneInfo.Local.Id;
            try
            {
                Assert.Contains((await _sba.Ok(Get, "api/serverConfig/tz"))["AvailableTimezones"], tz => (string)tz["TimeZoneId"] == "Asia/Tokyo");
                await _sba.Ok(Post, "api/serverConfig/tz?timezoneId=Asia/Tokyo");
                JToken local = await _sba.Ok(Get, "api/serverConfig/dateTimeTz");
                Assert.Equal("Asia/Tokyo", (string)local["TimeZoneId"]);
                Assert.Equal(((string)local["LocalDateTime"]).Substring(0, 10), ((string)await _sba.Ok(Get, "api/serverConfig/dateTimeByTz?timezoneId=Asia/Tokyo")).Substring(0, 10));
                Assert.Equal(HttpStatusCode.InternalServerError, (await _sba.Send(Post, "api/serverConfig/tz?timezoneId=No/Where")).Status);
            }
            finally
            {
                await _sba.Ok(Post, "api/serverConfig/tz?timezoneId=" + zone);
            }

            Assert.Equal(new[] { "SBA Admins", "Domain Admins" }, (await _sba.Ok(Get, "api/serverConfig/domainGroups")).Values<string>());
            Assert.Empty(await _sba.Ok(Get, "api/serverConfig/localAdminDomainGroups"));
            Assert.Equal(HttpStatusCode.Created, (await _sba.Send(Put, "api/serverConfig/localAdminDomainGroups?domainGroup=SBA Admins")).Status);
            Assert.Equal(HttpStatusCode.OK, (await _sba.Send(Put, "api/serverConfig/localAdminDomainGroups?domainGroup=SBA Admins")).Status);
            Assert.Equal(HttpStatusCode.NotFound, (await _sba.Send(Put, "api/serverConfig/localAdminDomainGroups?domainGroup=Nobody")).Status);
            Assert.Equal(new[] { "SBA Admins" }, (await _sba.Ok(Get, "api/serverConfig/localAdminDomainGroups")).Values<string>());

            using (var syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var timeout = new CancellationTokenSource(10000))
            {
                int port = ((IPEndPoint)syslog.Client.LocalEndPoint).Port;
                await _sba.Ok(Post, "api/serverConfig/syslog", new { IsEnabled = true, Server = "127.0.0.1", Port = port });
                Assert.Equal(port, (int)(await _sba.Ok(Get, "api/serverConfig/syslog"))["Port"]);
                while (!Encoding.UTF8.GetString((await syslog.ReceiveAsync(timeout.Token)).Buffer).Contains($"Syslog sent to 127.0.0.1:{port}"))
                {
                }
                await _sba.Ok(Post, "api/serverConfig/syslog", new { IsEnabled = false, Server = "127.0.0.1", Port = 514 });
            }

            Assert.True((bool)await _sba.Ok(Post, "api/serverConfig/addressRangeCheck?ipAddress=10.1.2.3", new { RemoteAddress = new[] { "10.1.0.0/16" } }));
            Assert.False((bool)await _sba.Ok(Post, "api/serverConfig/addressRangeCheck?ipAddress=10.2.2.3", new { RemoteAddress = new[] { "10.1.0.0/255.255.0.0", "10.2.2.4" } }));

            Assert.Equal(12, (int)(await _sba.Ok(Get, "api/serverConfig/snmp"))["Agent"]["Services"]);
            await _sba.Ok(Post, "api/serverConfig/snmp", new
            {
                Agent = new { Contact = "ops", Location = "lab", Services = 8 },
                Traps = new Dictionary<string, string[]> { ["public"] = new[] { "127.0.0.1" } },
                AllowedCommunities = new Dictionary<string, int> { ["private"] = 8 },
                PermittedManagers = new[] { "127.0.0.1" },
                SendAuthTrap = false
            });
            JToken snmp = await _sba.Ok(Get, "api/serverConfig/snmp");
            Assert.Equal("ops", (string)snmp["Agent"]["Contact"]);
            Assert.Equal(new[] { "127.0.0.1" }, snmp["Traps"]["public"].Values<string>());
            Assert.Equal(8, (int)((JObject)snmp["AllowedCommunities"]).Properties().Single(p => p.Name == "private").Value);
            Assert.False((bool)snmp["SendAuthTrap"]);
            await _sba.Ok(Post, "api/serverConfig/snmp/stop");
            Assert.Equal(1, (int)(await _sba.Ok(Get, "api/serverConfig/snmp"))["ServiceStatus"]);
            await _sba.Ok(Post, "api/serverConfig/snmp/start");
            Assert.Equal(4, (int)(await _sba.Ok(Get, "api/serverConfig/snmp"))["ServiceStatus"]);

            string policy = Path.Combine(_sba.Folder, "policy.xml"), applied = Path.Combine(_sba.HostState, "securitypolicies.txt");
            File.WriteAllText(policy, "<SecurityPolicy />");
            await _sba.Ok(Post, "api/serverConfig/securityPolicy/apply", new { SecurityPolicyFile = policy });
            Assert.Equal(new[] { policy }, File.ReadAllLines(applied));
            await _sba.Ok(Post, "api/serverConfig/securityPolicy/rollback");
            Assert.Empty(File.ReadAllLines(applied));
            Assert.Equal(HttpStatusCode.InternalServerError, (await _sba.Send(Post, "api/serverConfig/securityPolicy/rollback")).Status);
        }
    }
}
