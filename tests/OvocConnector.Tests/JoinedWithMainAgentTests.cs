using Newtonsoft.Json.Linq;
using PublicOvocConnectorService.ServerLogic;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace OvocConnector.Tests
{
    [Collection("OvocConnector")]
    public class JoinedWithMainAgentTests
    {
        private const string UnreachableText = "Unable to connect to Public Ovoc Connector";

        private readonly ConnectorFixture _fixture;

        public JoinedWithMainAgentTests(ConnectorFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task MainAgentWithAPublicOvocPollsTheConnector()
        {
            MainAgentProcess mainAgent = _fixture.MainAgent;
            Assert.Equal(HttpStatusCode.OK, await ConnectorFixture.Post(mainAgent.Acs, "api/accessSettings", new { LoginUrl = "https://127.0.0.1/login" }));
            // Setting a public OVOC in MainAgent hands it to the connector, with the serial number
            // MainAgent has from the admin application once it polled it.
            _fixture.Ovoc.Password = "secret3";
            var ems = new
            {
                EmsAddress = "127.0.0.1", EmsTrapPort = ConnectorFixture.FreePort(), EmsKeepAlivePort = ConnectorFixture.FreePort(),
                SnmpProtocol = "V2", CommunityRead = "public", CommunityWrite = "private", ManagedSBC = false,
                OvocPublicIp = _fixture.Ovoc.HostAndPort, OvocPublicUser = _fixture.Ovoc.User, OvocPublicPassword = "secret3"
            };
            Assert.True(await ConnectorFixture.WaitFor(async () =>
            {
                Assert.Equal(HttpStatusCode.OK, await ConnectorFixture.Post(mainAgent.Acs, "api/emsSettings", ems));
                return await ConnectorFixture.WaitFor(async () =>
                {
                    JToken info = await ConnectorFixture.Get(_fixture.Connector, "api/ovocPublicInfo");
                    return (string)info["WsPassword"] == "secret3" && (string)info["SerialNumber"] == ConnectorFixture.Serial;
                }, 3);
            }));

            // While MainAgent is down the connector loses the public OVOC: its alarm is only held.
            mainAgent.Stop();
            _fixture.Ovoc.Refuse = true;
            _fixture.Ovoc.Drop();
            try
            {
                Assert.True(await ConnectorFixture.WaitFor(async () => ((JArray)(await ConnectorFixture.Get(_fixture.Connector, "api/alarms"))["Alarms"]).Any()));

                // MainAgent's start polls the connector: its alarms and its assigned address.
                mainAgent.Start();
                mainAgent.WaitUntilAnswering();
                Assert.True(await ConnectorFixture.WaitFor(async () => (await mainAgent.Alarms()).Any(IsConnectorAlarm)));
                Assert.True(await ConnectorFixture.WaitFor(async () =>
                    (string)(await ConnectorFixture.Get(mainAgent.Acs, "api/accessSettings"))["LoginUrl"] == $"https://{_fixture.AssignedIp()}/login"));
            }
            finally
            {
                _fixture.Ovoc.Refuse = false;
            }
            // The reconnect's clear reaches MainAgent.
            Assert.True(await ConnectorFixture.WaitFor(async () => !(await mainAgent.Alarms()).Any(IsConnectorAlarm)));

            // The keep-alive: a stopped connector is unreachable, a started one answers again.
            _fixture.Service.Stop();
            Assert.True(await ConnectorFixture.WaitFor(async () => (await mainAgent.Alarms()).Any(a => (string)a["Text"] == UnreachableText)));
            _fixture.Service.Start();
            Assert.True(await ConnectorFixture.WaitFor(async () => !(await mainAgent.Alarms()).Any(a => (string)a["Text"] == UnreachableText)));
            Assert.True(await ConnectorFixture.WaitFor(() => Task.FromResult(ConnectorFixture.TunAddresses().Contains(_fixture.AssignedIp()))));
        }

        private static bool IsConnectorAlarm(JToken alarm)
        {
            return (string)alarm["Component"] == ServerLogicDefs.OvocConnectorComponentName;
        }
    }
}
