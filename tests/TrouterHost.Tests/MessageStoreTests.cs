using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Common.MessageStore;
using Newtonsoft.Json.Linq;
using SocketIO.Sockets;
using TrouterLibrary.Trouter.Services;
using Xunit;

namespace TrouterHost.Tests
{
    [Collection("Trouter")]
    public class MessageStoreTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private readonly TrouterFixture _trouter;

        public MessageStoreTests(TrouterFixture trouter)
        {
            _trouter = trouter;
        }

        [Fact]
        public async Task RequestForAnAbsentClientIsStoredAndDeliveredWhenItConnects()
        {
            JObject allocation = await _trouter.AllocateAsync("live:away-user");
            var request = new HttpRequestMessage(HttpMethod.Post, _trouter.ForwarderUrl + "/v4/f/" + (string)allocation["id"] + "/stored")
            {
                Content = new StringContent("kept"),
            };
            request.Headers.Add("X-Trouter-Delivery-Control", "async;ttl=60");
            using HttpResponseMessage stored = await _trouter.Backend.SendAsync(request);
            Assert.Equal(HttpStatusCode.Accepted, stored.StatusCode);

            await using var client = new SocketIoClient(_trouter.Http, _trouter.TrouterUrl);
            string sid = await client.HandshakeAsync(SocketIoClient.ConnectQuery(allocation));
            await client.ConnectWebSocketAsync("/socket.io/1/websocket/" + sid);

            Assert.True(client.Requests.TryTake(out JObject delivered, Wait));
            Assert.Equal("kept", (string)delivered["body"]);
        }

        [Fact]
        public async Task ExpiredStoredRequestIsReportedAsLossAndTheClientConfirmsIt()
        {
            JObject allocation = await _trouter.AllocateAsync("live:lossy-user");
            var request = new HttpRequestMessage(HttpMethod.Post, _trouter.ForwarderUrl + "/v4/f/" + (string)allocation["id"] + "/short")
            {
                Content = new StringContent("too late"),
            };
            request.Headers.Add("X-Trouter-Delivery-Control", "async;ttl=3");
            Assert.Equal(HttpStatusCode.Accepted, (await _trouter.Backend.SendAsync(request)).StatusCode);
            await Task.Delay(TimeSpan.FromSeconds(4));

            await using var client = new SocketIoClient(_trouter.Http, _trouter.TrouterUrl);
            string sid = await client.HandshakeAsync(SocketIoClient.ConnectQuery(allocation));
            await client.ConnectWebSocketAsync("/socket.io/1/websocket/" + sid);

            string frame = client.WaitFor("5:", Wait, "trouter.message_loss");
            JObject loss = JObject.Parse(frame.Substring(frame.IndexOf('{')));
            Assert.Empty(client.Requests);
            JToken indicators = loss["args"][0]["droppedIndicators"];
            Assert.Single(indicators);
            await client.SendAsync("5:9+::" + new JObject { ["name"] = "trouter.processed_message_loss", ["args"] = new JArray(new JObject { ["droppedIndicators"] = indicators }) }.ToString(Newtonsoft.Json.Formatting.None));
            client.WaitFor("6:::9", Wait);
        }

        [Fact]
        public async Task ASecondStartReplacesTheRetriesSoTheDisconnectCancelsThem()
        {
            var processor = new UnfinishedStoreProcessor();
            var timer = new MessageStoreTimer(processor, _trouter.LoggerFactory);
            await timer.StartProcessAsyncAndScheduleNRetries(null, "con-1");
            await timer.StartProcessAsyncAndScheduleNRetries(null, "con-1");

            await timer.CancelRetriesAndClearObservationFlags("con-1");
            // The first retry would come after one second.
            await Task.Delay(TimeSpan.FromSeconds(2));
            Assert.Equal(0, processor.Retries);
        }

        /// <summary>A store that always has more to deliver, so every pass asks for a retry.</summary>
        private sealed class UnfinishedStoreProcessor : IMessageStoreProcessor
        {
            public int Retries;

            public Task<bool> ProcessAsync(string connectionId, int iteration = 0)
            {
                if (iteration > 0)
                {
                    System.Threading.Interlocked.Increment(ref Retries);
                }
                return Task.FromResult(true);
            }

            public Task<bool> DeleteRequestAsync(string connectionId, int requestId, string flowTag, double sequenceNumber) => Task.FromResult(true);

            public Task<bool> DeleteDroppedIndicatorsAsync(string connectionId, DroppedIndicator[] droppedIndicators) => Task.FromResult(true);

            public Task<bool> ProcessDroppedIndicatorsAsync(ISocket s, string connectionId) => Task.FromResult(true);

            public Task<bool> ClearQueueObservationFlagsAsync(string connectionId) => Task.FromResult(true);
        }
    }
}
