using MainAgent.Config;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MainAgent.Tests
{
    /// <summary>
    /// MainAgent's SNMP agent and traps, seen from a real SNMP manager: the net-snmp tools
    /// (snmpget, snmpwalk, snmpset) and snmptrapd as the EMS receiving the traps.
    /// </summary>
    [Collection("MainAgent")]
    public class SnmpTests
    {
        private const string Enterprise = ".1.3.6.1.4.1.5003.8.1.10";
        private readonly MainAgentFixture _main;

        public SnmpTests(MainAgentFixture main)
        {
            _main = main;
        }

        private async Task UseEms(int trapPort, object v3 = null)
        {
            object settings = v3 ?? new { EmsAddress = "127.0.0.1", EmsTrapPort = trapPort, EmsKeepAlivePort = trapPort, SnmpProtocol = "V2", CommunityRead = "public", CommunityWrite = "private", ManagedSBC = false };
            Assert.Equal(HttpStatusCode.OK, await _main.Send(_main.Acs, HttpMethod.Post, "api/emsSettings", settings));
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(Application.isSnmpInitilized)));
            await Task.Delay(500);
        }

        private Task RaiseAgentAlarm(string text, string severity, string source = "E:")
        {
            return _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/general/agent5.test",
                new { General = new[] { new { Name = "acGaCompPcGenAlarm", Source = source, Text = text, Severity = severity, AlarmTime = DateTime.Now } } });
        }

        private string Snmp(string tool, string args)
        {
            return NetSnmp.Run(tool, $"-v2c -On -t 1 -r 1 {args.Replace("{agent}", "127.0.0.1:" + _main.SnmpPort)}");
        }

        [Fact]
        public async Task AlarmsAndEventsBecomeTrapsToTheEmsAndTheKeepAliveRepeats()
        {
            using NetSnmp.TrapReceiver ems = new NetSnmp.TrapReceiver();
            await UseEms(ems.Port);
            await _main.Send(_main.Agents, HttpMethod.Post, "api/systemInfo", new { MachineFqdn = "agent5.test", IpAddresses = new[] { "10.0.0.6" }, ComponentType = "Virtual" });

            await RaiseAgentAlarm("snmp disk", "Major");
            string raise = await ems.WaitFor(t => t.Contains("\"snmp disk\""));
            Assert.Contains($"OID: {Enterprise}.3.13", raise);
            Assert.Contains($"{Enterprise}.4.1.4.0 = INTEGER: 4", raise);
            Assert.Contains("STRING: \"SBA\\\\Virtual_AGENT5/E:\"", raise);

            await RaiseAgentAlarm("snmp disk", "Cleared");
            string clear = await ems.WaitFor(t => t.Contains("\"snmp disk\"") && t.Contains($"{Enterprise}.4.1.4.0 = INTEGER: 0"));
            Assert.Contains("STRING: \"SBA\\\\Virtual_AGENT5/E:\"", clear);

            await _main.Send(_main.Agents, HttpMethod.Post, "api/alarms/eventLog/agent5.test",
                new { TimeCreated = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), EventId = 9, Description = "snmp event", Level = "Error", Source = "app", LogName = "System" });
            Assert.Contains($"OID: {Enterprise}.3.16", await ems.WaitFor(t => t.Contains("\"snmp event\"")));

            int keepAlives = ems.Traps.Count(t => t.Contains($"OID: {Enterprise}.3.1\t"));
            Assert.NotNull(await ems.WaitFor(t => t.Contains($"OID: {Enterprise}.3.1\t"), skip: keepAlives));
        }

        [Fact]
        public async Task TheClearOfAnAlarmLeftOutOfTheFullActiveTableFreesNoRow()
        {
            using NetSnmp.TrapReceiver ems = new NetSnmp.TrapReceiver();
            await UseEms(ems.Port);
            await _main.Send(_main.Agents, HttpMethod.Post, "api/systemInfo", new { MachineFqdn = "agent5.test", IpAddresses = new[] { "10.0.0.6" }, ComponentType = "Virtual" });
            int size = AppConfig.Instance.SystemConfig.activeAlarmSize;
            try
            {
                // The first alarm fills the table; the second is sent but left out of it, and its
                // clear removes no row, so the table is still full for the third.
                string rows = Snmp("snmpwalk", $"-c public {{agent}} {Enterprise}.2.1.1.3");
                AppConfig.Instance.SystemConfig.activeAlarmSize = rows.Split('\n').Count(l => l.StartsWith($"{Enterprise}.2.1.1.3.")) + 1;
                foreach (var (text, severity, source) in new[] { ("full a", "Major", "A:"), ("full b", "Major", "B:"), ("full b", "Cleared", "B:"), ("full c", "Major", "C:") })
                {
                    int seen = ems.Traps.Count(t => t.Contains($"\"{text}\""));
                    await RaiseAgentAlarm(text, severity, source);
                    Assert.NotNull(await ems.WaitFor(t => t.Contains($"\"{text}\""), skip: seen));
                }
                // The history table is written after the active table, for every alarm trap.
                Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(Snmp("snmpwalk", $"-c public {{agent}} {Enterprise}.2.2").Contains("\"full c\""))));
                string table = Snmp("snmpwalk", $"-c public {{agent}} {Enterprise}.2.1");
                Assert.Contains("\"full a\"", table);
                Assert.DoesNotContain("\"full c\"", table);
            }
            finally
            {
                AppConfig.Instance.SystemConfig.activeAlarmSize = size;
                await RaiseAgentAlarm("full a", "Cleared", "A:");
                await RaiseAgentAlarm("full c", "Cleared", "C:");
            }
        }

        [Fact]
        public async Task GetAndWalkAnswerTheValuesMainAgentKeeps()
        {
            using NetSnmp.TrapReceiver ems = new NetSnmp.TrapReceiver();
            await UseEms(ems.Port);
            await _main.Send(_main.Acs, HttpMethod.Post, "api/adminInfo", new { SystemName = "snmpbranch", Location = "rack1" });
            await _main.Send(_main.Agents, HttpMethod.Post, "api/systemInfo", new { MachineFqdn = "agent5.test", IpAddresses = new[] { "10.0.0.6" }, ComponentType = "Virtual" });
            await RaiseAgentAlarm("snmp table alarm", "Minor");

            string values = Snmp("snmpget", $"-c public {{agent}} .1.3.6.1.2.1.1.5.0 {Enterprise}.1.2.0 {Enterprise}.1.32.0");
            Assert.Contains(".1.3.6.1.2.1.1.5.0 = STRING: \"snmpbranch\"", values);
            Assert.Contains($"{Enterprise}.1.2.0 = STRING: \"SN1234567\"", values);
            Assert.Contains($"{Enterprise}.1.32.0 = STRING: \"rack1\"", values);
            Assert.Contains("\"AGENT5.TEST\"", Snmp("snmpwalk", $"-c public {{agent}} {Enterprise}.2.3"));
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(Snmp("snmpwalk", $"-c public {{agent}} {Enterprise}.2.1").Contains("\"snmp table alarm\""))));

            await RaiseAgentAlarm("snmp table alarm", "Cleared");
            Assert.True(await MainAgentFixture.WaitFor(() => Task.FromResult(!Snmp("snmpwalk", $"-c public {{agent}} {Enterprise}.2.1").Contains("\"snmp table alarm\""))));
        }

        [Fact]
        public async Task SetNeedsTheWriteCommunityAndTheLicenceGroupNeedsAllItsFields()
        {
            using NetSnmp.TrapReceiver ems = new NetSnmp.TrapReceiver();
            await UseEms(ems.Port);

            Snmp("snmpset", "-c private {agent} .1.3.6.1.2.1.1.6.0 s moved");
            Assert.Contains("STRING: \"moved\"", Snmp("snmpget", "-c public {agent} .1.3.6.1.2.1.1.6.0"));
            Assert.Contains("Timeout", Snmp("snmpset", "-c public {agent} .1.3.6.1.2.1.1.6.0 s elsewhere"));
            Assert.Contains("STRING: \"moved\"", Snmp("snmpget", "-c public {agent} .1.3.6.1.2.1.1.6.0"));

            string licence = $"{Enterprise}.1.21.0 s 127.0.0.1 {Enterprise}.1.22.0 u {_main.License.Port} {Enterprise}.1.23.0 s snmpuser {Enterprise}.1.24.0 s snmppass";
            Assert.Contains("commitFailed", Snmp("snmpset", $"-c private {{agent}} {licence}"));
            Snmp("snmpset", $"-c private {{agent}} {licence} {Enterprise}.1.25.0 i 1");
            Assert.True(await MainAgentFixture.WaitFor(async () => (string)(await _main.Get(_main.Acs, "api/licenseManager"))["UserName"] == "snmpuser"));
        }

        [Fact]
        public async Task EmsSettingsSwitchSnmpBetweenV2cAndV3()
        {
            // The agent's engine id is twice the serial number cut to 12 characters.
            string engineId = "0x" + Convert.ToHexString(Encoding.ASCII.GetBytes("SN1234567SN1"));
            using NetSnmp.TrapReceiver ems = new NetSnmp.TrapReceiver($"createUser -e {engineId} emsuser SHA authpass1 AES privpass1");
            using NetSnmp.TrapReceiver ems2 = new NetSnmp.TrapReceiver($"createUser -e {engineId} emsuser2 MD5 authpass2 DES privpass2");
            object V3(NetSnmp.TrapReceiver receiver, string user, string auth, string authKey, string priv, string privKey) => new
            {
                EmsAddress = "127.0.0.1", EmsTrapPort = receiver.Port, EmsKeepAlivePort = receiver.Port, SnmpProtocol = "V3", SecurityName = user,
                AuthenticationProtocol = auth, AuthenticationKey = authKey, PrivateProtocol = priv, PrivateKey = privKey, ManagedSBC = false
            };
            try
            {
                await UseEms(ems.Port, V3(ems, "emsuser", "SHA_1", "authpass1", "AES_128", "privpass1"));
                Assert.Contains("STRING: \"SN1234567\"", NetSnmp.Run("snmpget", $"-v3 -On -t 1 -r 1 -u emsuser -l authPriv -a SHA -A authpass1 -x AES -X privpass1 127.0.0.1:{_main.SnmpPort} {Enterprise}.1.2.0"));
                Assert.Contains("Timeout", Snmp("snmpget", $"-c public {{agent}} {Enterprise}.1.2.0"));
                await RaiseAgentAlarm("v3 alarm", "Major");
                Assert.NotNull(await ems.WaitFor(t => t.Contains("\"v3 alarm\"")));

                // The traps follow a change of user: the receiver knows only the new one.
                await UseEms(ems2.Port, V3(ems2, "emsuser2", "MD5", "authpass2", "DES", "privpass2"));
                await RaiseAgentAlarm("v3 alarm again", "Critical");
                Assert.NotNull(await ems2.WaitFor(t => t.Contains("\"v3 alarm again\"")));
            }
            finally
            {
                await UseEms(ems.Port);
            }
            Assert.Contains("STRING: \"SN1234567\"", Snmp("snmpget", $"-c public {{agent}} {Enterprise}.1.2.0"));
        }
    }

    /// <summary>
    /// Runs the net-snmp command line tools; snmptrapd prints each trap it receives as one line.
    /// </summary>
    public static class NetSnmp
    {
        public static string Run(string tool, string args)
        {
            var start = new ProcessStartInfo(tool, "-m \"\" " + args) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        public sealed class TrapReceiver : IDisposable
        {
            private readonly Process _process;
            private readonly string _config = Path.GetTempFileName();

            public int Port { get; } = MainAgentFixture.FreePort();
            public ConcurrentQueue<string> Traps { get; } = new ConcurrentQueue<string>();

            public TrapReceiver(params string[] configLines)
            {
                File.WriteAllLines(_config, new[] { "disableAuthorization yes" }.Concat(configLines));
                var start = new ProcessStartInfo("snmptrapd", $"-f -Lo -n -On -C -m \"\" -c {_config} -F \"TRAP %v\\n\" udp:127.0.0.1:{Port}") { RedirectStandardOutput = true, RedirectStandardError = true };
                _process = Process.Start(start);
                _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("TRAP ")) { Traps.Enqueue(e.Data); } };
                _process.ErrorDataReceived += (s, e) => { };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                System.Threading.Thread.Sleep(500);
            }

            /// <summary>
            /// The first trap after the first skip ones that matches.
            /// </summary>
            public async Task<string> WaitFor(Func<string, bool> match, int skip = 0)
            {
                string found = null;
                await MainAgentFixture.WaitFor(() => Task.FromResult((found = Traps.Skip(skip).FirstOrDefault(match)) != null));
                return found;
            }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
                File.Delete(_config);
            }
        }
    }
}
