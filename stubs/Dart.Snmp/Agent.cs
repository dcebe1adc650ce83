// Stands in for Dart.Snmp's Agent: a UDP SNMP agent that decodes v1/v2c/v3 requests, hands GET,
// GETNEXT and SET requests to the caller's RequestReceived, builds responses from its Variables and
// sends responses and traps. Also Dart.Snmp.IPEndPoint and the RequestReceived delegate.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Dart.Snmp
{
    public delegate void RequestReceived(Agent source, RequestMessage request, object state);

    public class IPEndPoint : System.Net.IPEndPoint
    {
        public IPEndPoint(IPAddress address, int port) : base(address, port)
        {
        }

        // A literal address or a host name (resolved to its first IPv4 address).
        public IPEndPoint(string host, int port) : base(Resolve(host), port)
        {
        }

        private static IPAddress Resolve(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress address))
            {
                return address;
            }
            foreach (IPAddress a in Dns.GetHostAddresses(host))
            {
                if (a.AddressFamily == AddressFamily.InterNetwork)
                {
                    return a;
                }
            }
            throw new ArgumentException("cannot resolve host '" + host + "'");
        }
    }

    public class Agent : Component
    {
        private readonly Stopwatch _upTime = Stopwatch.StartNew();
        private readonly object _sync = new object();
        private UdpClient _socket;

        public Agent(IContainer container)
        {
            container?.Add(this);
        }

        public Mib Mib { get; } = new Mib();
        public VariableCollection Variables { get; } = new VariableCollection();
        public AgentSecurity Security { get; } = new AgentSecurity();

        // Hundredths of a second since the agent was created.
        public long SysUpTime => _upTime.ElapsedMilliseconds / 10;

        public void Start(RequestReceived requestReceived, IPEndPoint localEndPoint, object state = null)
        {
            var socket = new UdpClient(localEndPoint);
            lock (_sync)
            {
                _socket?.Dispose();
                _socket = socket;
            }
            Task.Run(() => Receive(socket, requestReceived, state));
        }

        // Encodes and sends a message; returns the number of bytes sent.
        public int Send(Message message, IPEndPoint destination)
        {
            byte[] data = message.Version == SnmpVersion.Three
                ? Usm.Encode(message, Security.AuthoritativeEngine)
                : message.EncodeCommunity();
            UdpClient socket;
            lock (_sync)
            {
                socket = _socket ??= new UdpClient(AddressFamily.InterNetwork);
            }
            return socket.Send(data, data.Length, destination);
        }

        // The response to a request: GET and GETNEXT take the values from Variables (an absent
        // instance gives noSuchObject/noSuchInstance/endOfMibView, in v1 noSuchName); SET echoes the
        // request's varbinds.
        public ResponseMessage CreateResponse(RequestMessage request)
        {
            var response = new ResponseMessage { Version = request.Version, Community = request.Community, RequestId = request.RequestId };
            response.Security.User = request.Security.User;
            response.Security.Flags = request.Security.Flags;
            response.Security.MsgId = request.Security.MsgId;
            response.Security.ContextEngineId = request.Security.ContextEngineId;
            response.Security.ContextName = request.Security.ContextName;
            for (int i = 0; i < request.Variables.Count; i++)
            {
                Variable asked = request.Variables[i];
                Variable found = request is SetMessage ? asked
                    : request is GetNextMessage ? Variables.Next(asked.Id)
                    : Variables.Find(asked.Id);
                SimpleTaggedType value = found?.Value;
                if (found == null)
                {
                    if (request.Version == SnmpVersion.One && response.ErrorStatus == ErrorStatus.NoError)
                    {
                        response.ErrorStatus = ErrorStatus.NoSuchName;
                        response.ErrorIndex = i + 1;
                    }
                    string kind = Mib.Find(asked.Id)?.Kind;
                    value = request.Version == SnmpVersion.One ? new SimpleType.Other(Ber.Null)
                        : request is GetNextMessage ? new SimpleType.Other(SimpleType.Other.EndOfMibView)
                        : kind == "scalar" || kind == "column" ? new SimpleType.Other(SimpleType.Other.NoSuchInstance)
                        : new SimpleType.Other(SimpleType.Other.NoSuchObject);
                }
                response.Variables.Add(new Variable(found?.Id ?? asked.Id, value) { Definition = found?.Definition });
            }
            return response;
        }

        public void Close()
        {
            lock (_sync)
            {
                _socket?.Dispose();
                _socket = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        private async Task Receive(UdpClient socket, RequestReceived requestReceived, object state)
        {
            while (true)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await socket.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    if (socket.Client == null)
                    {
                        return;
                    }
                    continue;
                }
                var origin = new IPEndPoint(packet.RemoteEndPoint.Address, packet.RemoteEndPoint.Port);
                RequestMessage request;
                try
                {
                    request = Decode(packet.Buffer, origin);
                }
                catch (Exception)
                {
                    // A malformed datagram is dropped.
                    continue;
                }
                if (request == null)
                {
                    continue;
                }
                try
                {
                    requestReceived?.Invoke(this, request, state);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Dart.Snmp stand-in: RequestReceived handler failed: " + ex);
                }
            }
        }

        // Decodes one datagram; SNMPv3 security failures send their Report here and give null.
        private RequestMessage Decode(byte[] data, IPEndPoint origin)
        {
            var outer = new BerReader(data, 0, data.Length);
            outer.Next(out int start, out int length);
            var msg = new BerReader(data, start, start + length);
            var version = (SnmpVersion)msg.ReadInt();
            RequestMessage request;
            if (version == SnmpVersion.Three)
            {
                request = Usm.Decode(msg, 0, start + length, Security.AuthoritativeEngine, out Message report);
                if (report != null)
                {
                    Send(report, origin);
                }
            }
            else if (version == SnmpVersion.One || version == SnmpVersion.Two)
            {
                string community = System.Text.Encoding.UTF8.GetString(msg.Read(Ber.OctetString));
                request = Message.DecodeRequestPdu(msg);
                if (request != null)
                {
                    request.Version = version;
                    request.Community = community;
                }
            }
            else
            {
                return null;
            }
            if (request != null)
            {
                request.Origin = origin;
                foreach (Variable v in request.Variables)
                {
                    v.Definition = Mib.Find(v.Id);
                }
            }
            return request;
        }
    }
}
