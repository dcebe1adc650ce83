using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TrouterHost.Tests
{
    [Collection("Trouter")]
    public class ConnectionTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly TrouterFixture _trouter;

        public ConnectionTests(TrouterFixture trouter)
        {
            _trouter = trouter;
        }

        [Fact]
        public async Task ClientAllocatesConnectsOverWebSocketAndIsAnsweredPings()
        {
            JObject allocation = await _trouter.AllocateAsync("live:ws-user");
            Assert.Equal(_trouter.ForwarderUrl + "/v4/f/" + (string)allocation["id"] + "/", (string)allocation["surl"]);

            await using var client = new SocketIoClient(_trouter.Http, _trouter.TrouterUrl);
            string sid = await client.HandshakeAsync(SocketIoClient.ConnectQuery(allocation));
            await client.ConnectWebSocketAsync("/socket.io/1/websocket/" + sid);
            client.WaitFor("1::", Wait);

            await client.SendAsync("5:7+::{\"name\":\"ping\"}");
            Assert.Contains("pong", client.WaitFor("6:::7", Wait));
        }

        [Fact]
        public async Task ClientConnectsOverXhrPolling()
        {
            JObject allocation = await _trouter.AllocateAsync("live:poll-user");
            await using var client = new SocketIoClient(_trouter.Http, _trouter.TrouterUrl);
            string sid = await client.HandshakeAsync(SocketIoClient.ConnectQuery(allocation));
            client.StartPolling("/socket.io/1/xhr-polling/" + sid);
            client.WaitFor("1::", Wait);

            await client.SendAsync("5:3+::{\"name\":\"ping\"}");
            Assert.Contains("pong", client.WaitFor("6:::3", Wait));
        }

        [Fact]
        public async Task AGzipPostIsInflatedAndOneThatInflatesPastTheBodyLimitIsRefused()
        {
            JObject allocation = await _trouter.AllocateAsync("live:gzip-user");
            await using var client = new SocketIoClient(_trouter.Http, _trouter.TrouterUrl);
            string sid = await client.HandshakeAsync(SocketIoClient.ConnectQuery(allocation));
            client.StartPolling("/socket.io/1/xhr-polling/" + sid);
            client.WaitFor("1::", Wait);

            Task<HttpResponseMessage> PostGzipAsync(byte[] body)
            {
                var compressed = new MemoryStream();
                using (var gzip = new GZipStream(compressed, CompressionMode.Compress, leaveOpen: true))
                {
                    gzip.Write(body);
                }
                var content = new ByteArrayContent(compressed.ToArray());
                content.Headers.ContentEncoding.Add("gzip");
                return _trouter.Http.PostAsync(_trouter.TrouterUrl + "/socket.io/1/xhr-polling/" + sid, content);
            }

            using HttpResponseMessage ping = await PostGzipAsync(Encoding.UTF8.GetBytes("5:4+::{\"name\":\"ping\"}"));
            Assert.Contains("pong", client.WaitFor("6:::4", Wait));
            using HttpResponseMessage tooLarge = await PostGzipAsync(new byte[2 * 1024 * 1024]);
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, tooLarge.StatusCode);
        }

        [Theory]
        [InlineData("/v3/c")]
        [InlineData("/v2/a")]
        public async Task QuickConnectAllocatesOnTheWebSocketHandshake(string path)
        {
            await using var client = new SocketIoClient(_trouter.Http, _trouter.TrouterUrl);
            var query = new Dictionary<string, string> { ["epid"] = "ep1", ["tc"] = "{\"ua\":\"tests\",\"v\":\"1.0\",\"cv\":\"1.0\"}" };
            await client.ConnectWebSocketAsync(path + "?" + SocketIoClient.QueryString(query),
                new Dictionary<string, string> { ["X-Skypetoken"] = TrouterFixture.Token("live:quick-user") });
            client.WaitFor("1::", Wait);
        }

        [Fact]
        public async Task BadTokenIsRefused()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _trouter.TrouterUrl + "/v4/a?epid=ep1");
            request.Headers.Add("X-Skypetoken", "not-a-token");
            Assert.Equal(HttpStatusCode.Unauthorized, (await _trouter.Http.SendAsync(request)).StatusCode);

            var withoutToken = new HttpRequestMessage(HttpMethod.Post, _trouter.TrouterUrl + "/v4/a?epid=ep1");
            Assert.Equal(HttpStatusCode.Unauthorized, (await _trouter.Http.SendAsync(withoutToken)).StatusCode);
        }
    }
}
