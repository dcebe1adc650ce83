using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using SocketIO.Bootstrap;
using SocketIO.Transports;
using TrouterLibrary.Interfaces;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>Long polls answer with what was queued; several frames go out as \uFFFD length \uFFFD frame.</summary>
    public sealed class LongPollFramingTests
    {
        private const char D = '\uFFFD';

        private readonly XhrPollingTransport _transport = new XhrPollingTransport(
            NullLoggerFactory.Instance,
            new SocketIOConfig { PerfCounters = Fake<ISocketIOPerfCounters>.With() })
        {
            MemoryScrub = false,
            LongPollDuration = TimeSpan.FromMilliseconds(150),
        };

        private static ArraySegment<byte> Bytes(string text) => new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));

        private async Task<string> Poll()
        {
            var context = OwinRequests.Request("GET", "/socket.io/1/xhr-polling/id");
            await _transport.Poll(context).WaitAsync(TimeSpan.FromSeconds(5));
            return OwinRequests.Body(context);
        }

        [Fact]
        public async Task Poll_FramesSeveralQueuedMessages_ByCharacterCount()
        {
            await _transport.Send(Bytes("1::"));
            await _transport.Send(Bytes("3:::hé"));

            Assert.Equal($"{D}3{D}1::{D}6{D}3:::hé", await Poll());
        }

        [Fact]
        public async Task Poll_SendsASingleMessageAsItIs_AndANoopWhenNothingCame()
        {
            await _transport.Send(Bytes("3:::only"));
            Assert.Equal("3:::only", await Poll());

            Assert.Equal("8::", await Poll());
        }

        [Fact]
        public async Task Poll_WaitingForData_AnswersWhenDataIsSent()
        {
            _transport.LongPollDuration = TimeSpan.FromSeconds(10);
            Task<string> poll = Poll();
            await Task.Delay(50);
            Assert.False(poll.IsCompleted);

            await _transport.Send(Bytes("3:::late"));
            Assert.Equal("3:::late", await poll);
        }

        [Fact]
        public async Task Poll_EndsAndDisconnectsTheTransport_WhenTheClientGoesAway()
        {
            bool disconnected = false;
            _transport.OnDisconnected = t => disconnected = true;
            _transport.LongPollDuration = TimeSpan.FromSeconds(10);
            using var clientGone = new System.Threading.CancellationTokenSource();
            var context = OwinRequests.Request("GET", "/socket.io/1/xhr-polling/id", clientGone.Token);

            Task poll = _transport.Poll(context);
            await Task.Delay(50);
            clientGone.Cancel();

            await poll.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(disconnected);
            Assert.Equal(string.Empty, OwinRequests.Body(context));
        }

        [Fact]
        public void Received_SplitsFramedPosts_EvenWhenAFrameHoldsTheDelimiter()
        {
            var frames = new List<string>();
            _transport.OnDataReceived = (t, data, timing) => frames.Add(Encoding.UTF8.GetString(data.Array, data.Offset, data.Count));

            _transport.Received(Bytes($"{D}7{D}3:::a{D}b{D}3{D}2::"), null);
            _transport.Received(Bytes("5:::{}"), null);

            Assert.Equal(new[] { $"3:::a{D}b", "2::", "5:::{}" }, frames);
        }
    }
}
