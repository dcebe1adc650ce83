using System;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using SocketIO.Events;
using SocketIO.Sockets;
using SocketIO.Transports;
using TrouterLibrary.Interfaces;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>socket.io 0.9 frames as a Socket writes and reads them, over a transport that only passes bytes on.</summary>
    public sealed class SocketFrameTests : IDisposable
    {
        private readonly SocketManager _manager = new SocketManager(NullLoggerFactory.Instance, Fake<ISocketIOPerfCounters>.With(), new SocketIOEvents());
        private readonly NullTransport _transport = new NullTransport();
        private readonly Channel<string> _sent = Channel.CreateUnbounded<string>();
        private readonly Socket _socket;

        public SocketFrameTests()
        {
            _socket = _manager.NewInstance();
            _socket.OnRawData = (s, d) => false;
            _transport.OnDataSent = (t, data) => _sent.Writer.TryWrite(Encoding.UTF8.GetString(data.Array, data.Offset, data.Count));
        }

        public void Dispose() => _manager.Dispose();

        private async Task<string> NextSent() => await _sent.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        private void Receive(string frame) => _transport.Received(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)));

        [Fact]
        public async Task Connect_SendsConnectedFrame_AndPingIsAnsweredWithNoop()
        {
            await _socket.Connect(_transport).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(SocketState.Connected, _socket.State);
            Assert.Equal("1::", await NextSent());
            Receive("2::");
            Assert.Equal("8::", await NextSent());
        }

        [Fact]
        public async Task MessageAndEventFrames_AreParsed_AndEventsAcked()
        {
            var message = new TaskCompletionSource<string>();
            string eventName = null, eventArgs = null;
            _socket.OnMessage = (s, msg, details) => message.TrySetResult(msg);
            _socket.OnEvent = (s, name, args) =>
            {
                eventName = name;
                eventArgs = args?.ToJson();
                return new EventArguments("[\"done\"]");
            };
            await _socket.Connect(_transport).WaitAsync(TimeSpan.FromSeconds(5));
            await NextSent();

            Receive("3:::hé [x]");
            Assert.Equal("hé [x]", await message.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            Receive("5:7+::{\"name\":\"user.activity\",\"args\":[{\"state\":[1,[2]]}]}");
            Assert.Equal("6:::7+[\"done\"]", await NextSent());
            Assert.Equal("user.activity", eventName);
            Assert.Equal("[{\"state\":[1,[2]]}]", eventArgs);
        }

        [Fact]
        public async Task SentMessagesAndEvents_AreFramed_AndAnAckCompletesTheEvent()
        {
            await _socket.Connect(_transport).WaitAsync(TimeSpan.FromSeconds(5));
            await NextSent();

            _socket.SendMessage("hi");
            Assert.Equal("3:::hi", await NextSent());

            Task<IEventArguments> reply = _socket.SendEvent("trouter.request", new EventArguments("[{\"id\":3}]"), CancellationToken.None);
            string frame = await NextSent();
            Assert.StartsWith("5:", frame);
            string id = frame.Substring(2, frame.IndexOf('+') - 2);
            Assert.Equal("5:" + id + "+::{\"name\":\"trouter.request\",\"args\":[{\"id\":3}]}", frame);
            Assert.False(reply.IsCompleted);

            Receive("6:::" + id + "+[{\"status\":200}]");
            Assert.Equal("[{\"status\":200}]", (await reply.WaitAsync(TimeSpan.FromSeconds(5))).ToJson());
        }

        [Fact]
        public async Task DuplicateDisconnect_SendsDupFrame_AndTerminatesTheSocket()
        {
            ISocket disconnected = null;
            _socket.OnDisconnected = s => disconnected = s;
            await _socket.Connect(_transport).WaitAsync(TimeSpan.FromSeconds(5));
            await NextSent();

            _socket.Disconnect(duplicate: true);

            Assert.Equal("0:::dup", await NextSent());
            await Wait.Until(() => _socket.State == SocketState.Terminated);
            Assert.Same(_socket, disconnected);
            Assert.Equal(SocketDisconnectReason.ServerInitiatedDisconnect, _socket.DisconnectReason);
            Assert.Null(_manager.GetInstance(_socket.SecretId));
        }
    }
}
