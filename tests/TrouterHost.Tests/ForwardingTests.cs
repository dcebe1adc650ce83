using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TrouterHost.Tests
{
    [Collection("Trouter")]
    public class ForwardingTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly TrouterFixture _trouter;

        public ForwardingTests(TrouterFixture trouter)
        {
            _trouter = trouter;
        }

        private Task<HttpResponseMessage> ForwardAsync(string connectionId, string deliveryControl, string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _trouter.ForwarderUrl + "/v4/f/" + connectionId + "/messages")
            {
                Content = new StringContent(body),
            };
            if (deliveryControl != null)
            {
                request.Headers.Add("X-Trouter-Delivery-Control", deliveryControl);
            }
            return _trouter.Backend.SendAsync(request);
        }

        [Fact]
        public async Task SyncRequestReachesTheClientAndItsReplyComesBack()
        {
            var (client, allocation) = await _trouter.ConnectAsync("live:sync-user");
            await using (client)
            {
                using HttpResponseMessage response = await ForwardAsync((string)allocation["id"], "sync", "hello");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("echo:hello", await response.Content.ReadAsStringAsync());
                JObject request = client.Requests.Take();
                Assert.Equal("POST", (string)request["method"]);
                Assert.EndsWith("/messages", (string)request["url"]);
            }
        }

        [Fact]
        public async Task ClientToClientRequestWithATokenThatFailsIsUnauthorized()
        {
            var (client, allocation) = await _trouter.ConnectAsync("live:c2c-user");
            await using (client)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, _trouter.TrouterUrl + "/v4/f/" + (string)allocation["id"] + "/messages")
                {
                    Content = new StringContent("hello"),
                };
                request.Headers.Add("X-Skypetoken", "not-a-token");
                using HttpResponseMessage response = await _trouter.Http.SendAsync(request);

                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
        }

        [Fact]
        public async Task AsyncRequestIsAcceptedAndThenDelivered()
        {
            var (client, allocation) = await _trouter.ConnectAsync("live:async-user");
            await using (client)
            {
                using HttpResponseMessage response = await ForwardAsync((string)allocation["id"], "async", "later");

                Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
                Assert.True(client.Requests.TryTake(out JObject request, Wait));
                Assert.Equal("later", (string)request["body"]);
            }
        }

        [Fact]
        public async Task ForwardingWithoutTrustedCertificateIsRefused()
        {
            var (client, allocation) = await _trouter.ConnectAsync("live:untrusted-user");
            await using (client)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, _trouter.ForwarderUrl + "/v4/f/" + (string)allocation["id"] + "/messages") { Content = new StringContent("x") };
                Assert.Equal(HttpStatusCode.Unauthorized, (await _trouter.Http.SendAsync(request)).StatusCode);
                Assert.Empty(client.Requests);
            }
        }
    }
}
