using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TrouterHost.Tests
{
    [Collection("Trouter")]
    public class TunnelTests
    {
        private readonly TrouterFixture _trouter;

        public TunnelTests(TrouterFixture trouter)
        {
            _trouter = trouter;
        }

        [Fact]
        public async Task TunnelCarriesARequestToTheClientAndTheResponseBack()
        {
            var (client, allocation) = await _trouter.ConnectAsync("live:tunnel-user");
            await using (client)
            using (var tunnel = new ClientWebSocket())
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                tunnel.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
                tunnel.Options.ClientCertificates.Add(_trouter.ClientCertificate);
                await tunnel.ConnectAsync(new Uri(_trouter.MtlsUrl.Replace("https://", "wss://") + "/-websocket-tunnel-/v1"), timeout.Token);

                string connectionId = (string)allocation["id"];
                var request = new TrouterRequest
                {
                    DeliveryID = Guid.NewGuid().ToString(),
                    ConnectionId = connectionId,
                    PathAndQuery = "/v4/f/" + connectionId + "/tunneled",
                    HttpMethod = "POST",
                    RequestBody = Encoding.UTF8.GetBytes("through the tunnel"),
                };
                request.RequestHeaders["trouter-request"] = new TrouterRequestHeader { DeliveryId = request.DeliveryID, SourceAddress = "127.0.0.1", Port = _trouter.ForwarderPort }.ToJsonString();
                using (var frame = new MemoryStream())
                {
                    frame.Write(BitConverter.GetBytes(42L));
                    frame.Write(request.Serialize(7));
                    await tunnel.SendAsync(frame.ToArray(), WebSocketMessageType.Binary, true, timeout.Token);
                }

                var received = new MemoryStream();
                var buffer = new byte[64 * 1024];
                WebSocketReceiveResult result;
                do
                {
                    result = await tunnel.ReceiveAsync(buffer, timeout.Token);
                    received.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                received.Position = 8;

                Assert.Equal(42L, BitConverter.ToInt64(received.GetBuffer(), 0));
                TrouterResponse response = TrouterResponse.Deserialize(received);
                Assert.Equal(7, response.RequestId);
                Assert.Equal(200, response.StatusCode);
                Assert.Equal("echo:through the tunnel", Encoding.UTF8.GetString(response.ResponseBody));
                JObject delivered = client.Requests.Take();
                Assert.EndsWith("/tunneled", (string)delivered["url"]);
            }
        }
    }
}
