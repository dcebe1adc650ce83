using Newtonsoft.Json.Linq;
using PublicOvocConnectorService.Config;
using PublicOvocConnectorService.Model.Rest;
using PublicOvocConnectorService.ServerLogic;
using PublicOvocConnectorService.ServerLogic.Handler;
using Stubs.OvocServer;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OvocConnector.Tests
{
    [Collection("OvocConnector")]
    public class ConnectorJobsTests
    {
        private readonly ConnectorFixture _fixture;

        public ConnectorJobsTests(ConnectorFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task TunnelCarriesPacketsBetweenTheTunDeviceAndTheOvocServer()
        {
            string assigned = _fixture.AssignedIp();
            Assert.StartsWith("198.18.", assigned);
            Assert.Contains(assigned, ConnectorFixture.TunAddresses());

            // A ping to the OVOC's tunnel address goes from the tun device over the websocket to
            // the OVOC stand-in, and its reply comes back out of the tun device.
            var received = new ConcurrentQueue<byte[]>();
            Action<string, byte[]> record = (serial, packet) => received.Enqueue(packet);
            _fixture.Ovoc.PacketReceived += record;
            try
            {
                byte[] request = await ConnectorFixture.PingThroughTun(OvocServer.Address);
                Assert.NotNull(request);
                Assert.Contains(received, p => p[9] == 1 && new IPAddress(p.AsSpan(12, 4)).ToString() == assigned && p.AsSpan(20).SequenceEqual(request));
            }
            finally
            {
                _fixture.Ovoc.PacketReceived -= record;
            }
        }

        [Fact]
        public async Task LostConnectionRaisesTheWebsocketAlarmInMainAgentAndTheReconnectClearsIt()
        {
            _fixture.Ovoc.Refuse = true;
            _fixture.Ovoc.Drop();
            try
            {
                Assert.True(await ConnectorFixture.WaitFor(async () => (await ConnectorAlarms()).Any(a => (string)a["Source"] == "WebSocket" && (int)a["Severity"] == (int)ESeverityType.Major)));
                Assert.True(await ConnectorFixture.WaitFor(async () => (await _fixture.MainAgent.Alarms()).Any(IsWebSocketAlarm)));
            }
            finally
            {
                _fixture.Ovoc.Refuse = false;
            }

            Assert.True(await ConnectorFixture.WaitFor(async () => !(await _fixture.MainAgent.Alarms()).Any(IsWebSocketAlarm)));
            Assert.DoesNotContain(await ConnectorAlarms(), a => (string)a["Source"] == "WebSocket");
            // The tun device came back with the address.
            Assert.True(await ConnectorFixture.WaitFor(() => Task.FromResult(ConnectorFixture.TunAddresses().Contains(_fixture.AssignedIp()))));
        }

        [Fact]
        public async Task RestApiAnswersStatusAndSavesThePublicOvocInfo()
        {
            DateTime upTime = (DateTime)(await ConnectorFixture.Get(_fixture.Connector, "api/status/ping"))["ServiceUpTime"];
            Assert.Equal(_fixture.Service.ServiceUpTime, upTime.ToLocalTime());
            Assert.Equal(_fixture.AssignedIp(), (string)(await ConnectorFixture.Get(_fixture.Connector, "api/status/assignedIp"))["IpAddress"]);
            Assert.NotNull((await ConnectorFixture.Get(_fixture.Connector, "api/alarms"))["Alarms"]);

            // New credentials: saved in the exe config and used by the reconnect.
            _fixture.Ovoc.Password = "secret2";
            Assert.Equal(HttpStatusCode.OK, await ConnectorFixture.Post(_fixture.Connector, "api/ovocPublicInfo",
                new { PublicIP = _fixture.Ovoc.HostAndPort, WsUserName = _fixture.Ovoc.User, WsPassword = "secret2", SerialNumber = ConnectorFixture.Serial }));
            JToken info = await ConnectorFixture.Get(_fixture.Connector, "api/ovocPublicInfo");
            Assert.Equal("secret2", (string)info["WsPassword"]);
            Assert.Equal(ConnectorFixture.Serial, (string)info["SerialNumber"]);
            Assert.Contains("websocketPassword=\"secret2\"", File.ReadAllText(_fixture.ConfigFile));
            Assert.True(await ConnectorFixture.WaitFor(TunnelAnswers), "no tunnel with the new credentials");

            Assert.Equal(HttpStatusCode.BadRequest, await ConnectorFixture.Post(_fixture.Connector, "api/ovocPublicInfo", null));
        }

        [Fact]
        public async Task AnEmptyPublicIpPostedWhileReconnectingIsLoggedAndTheRightOneConnectsAgain()
        {
            string log = Path.Combine(AppContext.BaseDirectory, "logs", "PublicOvocConnectorService.log");
            long logStart = new FileInfo(log).Length;
            string password = _fixture.Ovoc.Password;

            // A wrong password: the connector keeps retrying the refused connection.
            Assert.Equal(HttpStatusCode.OK, await ConnectorFixture.Post(_fixture.Connector, "api/ovocPublicInfo",
                new { PublicIP = _fixture.Ovoc.HostAndPort, WsUserName = _fixture.Ovoc.User, WsPassword = "wrong", SerialNumber = ConnectorFixture.Serial }));
            Assert.True(await ConnectorFixture.WaitFor(() => Task.FromResult(LogSince(log, logStart).Contains("Connect fail try="))));

            // The next retry can't make a url of it: the error is logged and the connector runs on.
            Assert.Equal(HttpStatusCode.OK, await ConnectorFixture.Post(_fixture.Connector, "api/ovocPublicInfo",
                new { PublicIP = "", WsUserName = _fixture.Ovoc.User, WsPassword = "wrong", SerialNumber = ConnectorFixture.Serial }));
            Assert.True(await ConnectorFixture.WaitFor(() => Task.FromResult(LogSince(log, logStart).Contains("Invalid URI"))));
            // A POST while the connecting thread is still ending would leave the connecting to it.
            Thread connecting = (Thread)typeof(ConnectorService).GetField("_connecting", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_fixture.Service);
            Assert.True(connecting.Join(TimeSpan.FromSeconds(30)));
            await ConnectorFixture.Get(_fixture.Connector, "api/status/ping");

            Assert.Equal(HttpStatusCode.OK, await ConnectorFixture.Post(_fixture.Connector, "api/ovocPublicInfo",
                new { PublicIP = _fixture.Ovoc.HostAndPort, WsUserName = _fixture.Ovoc.User, WsPassword = password, SerialNumber = ConnectorFixture.Serial }));
            Assert.True(await ConnectorFixture.WaitFor(TunnelAnswers), "no tunnel after the right public OVOC");
            Assert.Equal(_fixture.AssignedIp(), (string)(await ConnectorFixture.Get(_fixture.Connector, "api/status/assignedIp"))["IpAddress"]);
        }

        [Fact]
        public async Task AClearAfterARepeatedMajorIsSent()
        {
            // This handler posts to a closed port, so MainAgent keeps what the service sent it.
            string monitor = AppConfig.Instance.SystemConfig.monitorAgentUrl;
            AppConfig.Instance.SystemConfig.monitorAgentUrl = $"http://127.0.0.1:{ConnectorFixture.FreePort()}/api/";
            try
            {
                var alarms = new AlarmHandler();
                alarms.AlarmEvent(this, new AlarmEventArgs(AlarmEventType.TunDevice, ESeverityType.Major, "tun down"));
                Assert.True(await ConnectorFixture.WaitFor(() => Task.FromResult(alarms.GetActiveAlarms().Count == 1)));

                // The same Major again opens a new debounce window, and the clear comes inside it.
                alarms.AlarmEvent(this, new AlarmEventArgs(AlarmEventType.TunDevice, ESeverityType.Major, "tun down"));
                alarms.AlarmEvent(this, new AlarmEventArgs(AlarmEventType.TunDevice, ESeverityType.Cleared, "tun up"));
                Assert.Empty(alarms.GetActiveAlarms());
            }
            finally
            {
                AppConfig.Instance.SystemConfig.monitorAgentUrl = monitor;
            }
        }

        /// <summary>
        /// What the connector logged after start (from the start when the log was rolled over).
        /// </summary>
        private static string LogSince(string log, long start)
        {
            using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(start <= stream.Length ? start : 0, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Whether a ping to the OVOC's tunnel address gets its reply through the tunnel.
        /// </summary>
        private static async Task<bool> TunnelAnswers()
        {
            return await ConnectorFixture.PingThroughTun(OvocServer.Address, 1000) != null;
        }

        private async Task<JArray> ConnectorAlarms()
        {
            return (JArray)(await ConnectorFixture.Get(_fixture.Connector, "api/alarms"))["Alarms"];
        }

        private static bool IsWebSocketAlarm(JToken alarm)
        {
            return (string)alarm["Component"] == ServerLogicDefs.OvocConnectorComponentName && ((string)alarm["Source"]).EndsWith("WebSocket");
        }
    }
}
