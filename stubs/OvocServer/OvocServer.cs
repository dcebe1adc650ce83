// Stand-in for the public OVOC server's tunnel endpoint: the OVOC connector opens a websocket to
// ws://<address>/tunnel with subprotocol "tunnel", HTTP Basic credentials and its serial number in
// header X-Device; the answer assigns it an address of 198.18.0.0/16 (headers X-IP and X-Prefix).
// Binary messages are bare IPv4 packets: those to another device's address are passed to it, an
// ICMP echo request to the server's own address 198.18.0.1 is answered, the rest is dropped.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.OvocServer
{
    public sealed class OvocServer : IDisposable
    {
        public const string Path = "/tunnel";
        public const string Protocol = "tunnel";
        public const string DeviceHeader = "X-Device";
        public const string IpHeader = "X-IP";
        public const string PrefixHeader = "X-Prefix";
        public const int PrefixLength = 16;

        /// <summary>The server's own address in the tunnel network; the devices get the next ones.</summary>
        public static readonly IPAddress Address = IPAddress.Parse("198.18.0.1");

        private readonly object _lock = new object();
        private readonly Dictionary<string, IPAddress> _assigned = new Dictionary<string, IPAddress>();
        private readonly ConcurrentDictionary<string, Device> _connected = new ConcurrentDictionary<string, Device>();
        private WebApplication _app;

        public string User { get; set; } = "ovoc";

        public string Password { get; set; } = "ovoc";

        /// <summary>When true the handshake is answered 503, as a server that is down.</summary>
        public bool Refuse { get; set; }

        /// <summary>Raised for each packet a device sends: its serial number and the packet.</summary>
        public event Action<string, byte[]> PacketReceived;

        /// <summary>The value for the connector's publicOvocIP: address and port.</summary>
        public string HostAndPort { get; private set; }

        /// <summary>Serves on the address and port of url (port 0 picks a free one).</summary>
        public void Start(string url = "http://127.0.0.1:0/")
        {
            Uri uri = new Uri(url);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host), uri.Port));
            _app = builder.Build();
            _app.UseWebSockets();
            _app.Map(Path, Accept);
            // The tunnels would hold a stopping server until its shutdown timeout.
            _app.Lifetime.ApplicationStopping.Register(Drop);
            _app.StartAsync().GetAwaiter().GetResult();
            HostAndPort = string.Format("{0}:{1}", uri.Host, new Uri(_app.Urls.First()).Port);
        }

        internal void WaitForShutdown()
        {
            _app.WaitForShutdown();
        }

        /// <summary>The address assigned to each serial number that connected.</summary>
        public IDictionary<string, string> Devices()
        {
            lock (_lock)
            {
                return _assigned.ToDictionary(d => d.Key, d => d.Value.ToString());
            }
        }

        /// <summary>Sends packet to the device of serial; false when it is not connected.</summary>
        public bool Send(string serial, byte[] packet)
        {
            Device device;
            return _connected.TryGetValue(serial, out device) && device.Send(packet);
        }

        /// <summary>Drops every connection without a close handshake, as a lost network does.</summary>
        public void Drop()
        {
            foreach (Device device in _connected.Values)
            {
                device.Socket.Abort();
            }
        }

        public void Dispose()
        {
            if (_app != null)
            {
                Drop();
                _app.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)_app).Dispose();
                _app = null;
            }
        }

        private async Task Accept(HttpContext context)
        {
            if (Refuse)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(Protocol))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            if (context.Request.Headers.Authorization.ToString() != expected)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"OVOC\"";
                return;
            }
            string serial = context.Request.Headers[DeviceHeader].ToString();
            if (serial.Length == 0)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            IPAddress ip = Assign(serial);
            context.Response.Headers[IpHeader] = ip.ToString();
            context.Response.Headers[PrefixHeader] = PrefixLength.ToString();
            Device device = new Device(serial, ip, await context.WebSockets.AcceptWebSocketAsync(Protocol));
            Device previous = null;
            _connected.AddOrUpdate(serial, device, (key, old) => { previous = old; return device; });
            previous?.Socket.Abort();
            Console.WriteLine("OVOC stand-in: device {0} connected, assigned {1}", serial, ip);
            try
            {
                await Receive(device);
            }
            finally
            {
                _connected.TryRemove(new KeyValuePair<string, Device>(serial, device));
                Console.WriteLine("OVOC stand-in: device {0} disconnected", serial);
            }
        }

        /// <summary>The same address for a serial number each time: the next free one on first connect.</summary>
        private IPAddress Assign(string serial)
        {
            lock (_lock)
            {
                IPAddress ip;
                if (!_assigned.TryGetValue(serial, out ip))
                {
                    byte[] next = Address.GetAddressBytes();
                    int host = _assigned.Count + 2;
                    next[2] = (byte)(host >> 8);
                    next[3] = (byte)host;
                    ip = new IPAddress(next);
                    _assigned[serial] = ip;
                }
                return ip;
            }
        }

        private async Task Receive(Device device)
        {
            byte[] buffer = new byte[64 * 1024];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await device.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await device.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        byte[] packet = message.ToArray();
                        message.SetLength(0);
                        PacketReceived?.Invoke(device.Serial, packet);
                        Route(device, packet);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is IOException)
            {
            }
        }

        private void Route(Device from, byte[] packet)
        {
            IPAddress destination = IpPacket.Destination(packet);
            if (destination == null)
            {
                return;
            }
            if (destination.Equals(Address))
            {
                byte[] reply = IpPacket.EchoReply(packet);
                if (reply != null)
                {
                    from.Send(reply);
                }
                return;
            }
            Device to = _connected.Values.FirstOrDefault(d => d.Ip.Equals(destination));
            to?.Send(packet);
        }

        private sealed class Device
        {
            private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

            public Device(string serial, IPAddress ip, WebSocket socket)
            {
                Serial = serial;
                Ip = ip;
                Socket = socket;
            }

            public string Serial { get; }

            public IPAddress Ip { get; }

            public WebSocket Socket { get; }

            public bool Send(byte[] packet)
            {
                _sendLock.Wait();
                try
                {
                    Socket.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is IOException)
                {
                    return false;
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }
    }
}
