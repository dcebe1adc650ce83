// Stand-in for the SMTP server MainAgent's EmailHandler sends to (System.Net.Mail.SmtpClient):
// an RFC 5321 subset on loopback (EHLO/HELO, AUTH LOGIN/PLAIN taking any credentials, MAIL,
// RCPT, DATA, RSET, NOOP, QUIT) that keeps each message in memory and, given a folder, as .eml.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Smtp
{
    public sealed class SmtpServer : IDisposable
    {
        private readonly List<SmtpMessage> _messages = new List<SmtpMessage>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private TcpListener _listener;

        /// <summary>The port bound by Start (the chosen one when Start was given 0).</summary>
        public int Port { get; private set; }

        /// <summary>Folder the messages are also written to as .eml files; null keeps them in memory only.</summary>
        public string Folder { get; private set; }

        /// <summary>Optional writer that gets one line per received message.</summary>
        public TextWriter Log { get; set; }

        /// <summary>The messages received so far, oldest first.</summary>
        public IReadOnlyList<SmtpMessage> Messages
        {
            get
            {
                lock (_messages)
                {
                    return _messages.ToArray();
                }
            }
        }

        public void Start(int port = 0, string host = "127.0.0.1", string folder = null)
        {
            Folder = folder;
            if (folder != null)
            {
                Directory.CreateDirectory(folder);
            }
            _listener = new TcpListener(IPAddress.Parse(host), port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        /// <summary>Waits until a received message matches (any message when match is null); null on timeout.</summary>
        public SmtpMessage WaitForMessage(Func<SmtpMessage, bool> match, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            lock (_messages)
            {
                while (true)
                {
                    foreach (SmtpMessage message in _messages)
                    {
                        if (match == null || match(message))
                        {
                            return message;
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return null;
                    }
                    Monitor.Wait(_messages, left);
                }
            }
        }

        public SmtpMessage WaitForMessage(TimeSpan timeout)
        {
            return WaitForMessage(null, timeout);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Stop();
        }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (_stop.Token.Register(client.Close))
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                    await new SmtpSession(this, reader, writer).Run();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
                {
                    // The client went away or the server stopped.
                }
            }
        }

        internal int Store(SmtpMessage message)
        {
            int number;
            lock (_messages)
            {
                _messages.Add(message);
                number = _messages.Count;
                if (Folder != null)
                {
                    message.FilePath = Path.Combine(Folder, string.Format("{0:yyyyMMdd-HHmmss-fff}-{1}.eml", message.Received, number));
                    File.WriteAllText(message.FilePath, message.Data);
                }
                Monitor.PulseAll(_messages);
            }
            Log?.WriteLine("message {0} from <{1}> to <{2}>: {3}", number, message.From, string.Join(">, <", message.Recipients), message.Subject);
            return number;
        }
    }
}
