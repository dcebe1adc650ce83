using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Common.Owin;
using Common.WebSocketTunnel;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Owin;
using SocketIO.Bootstrap;
using SocketIO.Events;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>Websockets served on loopback: the request tunnel between nodes, and socket.io's websocket transport.</summary>
    public sealed class WebSocketTests
    {
        private static WebAppServer Serve(Action<IAppBuilder> startup) => (WebAppServer)WebApp.Start("http://127.0.0.1:0/", startup);

        private static int Port(WebAppServer server) => new Uri(server.ListeningUrls.Single()).Port;

        [Fact]
        public async Task TunnelledRequests_ReachTheNextMiddleware_AndTheirResponsesComeBack()
        {
            using WebAppServer server = Serve(app =>
            {
                app.UseMiddleware<WebSocketTunnelMiddleware>(NullLoggerFactory.Instance, new WebSocketSweeper(NullLoggerFactory.Instance),
                    null, TimeSpan.FromSeconds(20), TimeSpan.FromHours(1), Timeout.InfiniteTimeSpan);
                app.Run(async context =>
                {
                    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    context.Response.StatusCode = 201;
                    context.Response.Headers["X-Echo"] = context.Request.Method + " " + context.Request.Path + "?" + context.Request.QueryString.Value + " " + context.Request.Headers["X-Test"];
                    await context.Response.WriteAsync("echo:" + body);
                });
            });
            var target = new TunnelTarget("http", "127.0.0.1", Port(server), 0, new WebHeaderCollection(), new X509CertificateCollection());

            // A large body spans many websocket frames and gzip reads.
            string large = string.Concat(Enumerable.Range(0, 20000).Select(i => i.ToString("x5")));
            Task<TrouterResponse>[] sends = new[] { "small", large, string.Empty }.Select((body, i) =>
            {
                var request = new TrouterRequest { DeliveryID = "d" + i, ConnectionId = "c1", PathAndQuery = "/v4/f/c1/x?n=" + i, HttpMethod = "post", RequestBody = Encoding.UTF8.GetBytes(body) };
                request.RequestHeaders["X-Test"] = "t" + i;
                return ClientTunnelConnectionManager.Manager.SendAsync(target, 40 + i, request, NullLoggerFactory.Instance, CancellationToken.None);
            }).ToArray();
            TrouterResponse[] responses = await Task.WhenAll(sends).WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(new[] { 40, 41, 42 }, responses.Select(r => r.RequestId));
            Assert.Equal(new[] { "d0", "d1", "d2" }, responses.Select(r => r.DeliveryId));
            Assert.All(responses, r => Assert.Equal(201, r.StatusCode));
            Assert.Equal("POST /v4/f/c1/x?n=1 t1", responses[1].Headers["X-Echo"]);
            Assert.Equal(new[] { "echo:small", "echo:" + large, "echo:" }, responses.Select(r => Encoding.UTF8.GetString(r.ResponseBody)));
        }

        [Fact]
        public async Task SocketIOWebSocket_ConnectsInsideTheUpgradeRequest_AndAnswersPings()
        {
            var config = new SocketIOConfig
            {
                PerfCounters = Fake<ISocketIOPerfCounters>.With(),
                WebSocketSweeper = new WebSocketSweeper(NullLoggerFactory.Instance),
                SocketIOEvents = new SocketIOEvents(),
                MessageSizeLimitInBytes = 65536,
            };
            using var sockets = new SocketManager(NullLoggerFactory.Instance, config.PerfCounters, config.SocketIOEvents);
            using WebAppServer server = Serve(app => app.UseSocketIO(
                new Options<ITrouterConfiguration>(Fake<ITrouterConfiguration>.With()), NullLoggerFactory.Instance, config,
                (socket, request, response) =>
                {
                    ((ISocket)socket).OnRawData = (s, data) => false;
                    response.Authorized();
                    return Task.CompletedTask;
                },
                sockets));
            int port = Port(server);

            using var http = new HttpClient();
            string handshake = await http.GetStringAsync($"http://127.0.0.1:{port}/socket.io/1/");
            string id = handshake.Split(':')[0];
            Assert.EndsWith(":60:60:websocket,xhr-polling", handshake);

            using var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/socket.io/1/websocket/{id}"), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("1::", await Receive(client));
            await client.SendAsync(Encoding.UTF8.GetBytes("2::"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal("8::", await Receive(client));
            Assert.Equal(SocketState.Connected, sockets.GetInstance(id).State);
        }

        private static async Task<string> Receive(ClientWebSocket client)
        {
            var buffer = new byte[1024];
            WebSocketReceiveResult result = await client.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
    }
}
