// Stand-in for websocket-sharp's WebSocket client as the OVOC connector's fork has it: connect with
// subprotocols, credentials and custom request headers, read chosen response headers, send binary
// messages, and the OnOpen/OnMessage/OnError/OnClose events; over .NET's ClientWebSocket.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    /// <summary>
    /// One connection: Connect opens it and raises OnOpen before returning, or raises OnError and
    /// OnClose when it fails. Messages are read on a pool thread, which raises OnMessage and, when the
    /// server closes or the connection drops, OnClose. Close closes it and raises OnClose before
    /// returning. OnClose is raised once. An exception thrown by an OnOpen, OnMessage or OnClose
    /// handler is caught and reported through OnError.
    /// </summary>
    public class WebSocket
    {
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

        private readonly Uri _url;
        private readonly string[] _protocols;
        // ClientWebSocket takes one send at a time; callers send from several threads.
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private NetworkCredential _credentials;
        private bool _preAuth;
        private ClientWebSocket _socket;
        private Task _receiving;
        private int _closeRaised;
        private volatile bool _closing;

        public WebSocket(string url, params string[] protocols)
        {
            _url = new Uri(url);
            if (_url.Scheme != "ws" && _url.Scheme != "wss")
            {
                throw new ArgumentException("The scheme of the url is not ws or wss: " + url, nameof(url));
            }
            _protocols = protocols ?? new string[0];
        }

        /// <summary>
        /// Headers added to the opening handshake request.
        /// </summary>
        public Dictionary<string, string> CustomHeaders { get; set; }

        /// <summary>
        /// The names of the handshake response headers to keep in ResponseCustomHeaders.
        /// </summary>
        public string[] GetResCustomHeaderNames { get; set; }

        /// <summary>
        /// The headers of GetResCustomHeaderNames that the handshake response carried, by the
        /// asked name; set once the connection is open.
        /// </summary>
        public Dictionary<string, string> ResponseCustomHeaders { get; private set; } = new Dictionary<string, string>();

        public event EventHandler OnOpen;
        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        /// <summary>
        /// HTTP authentication for the handshake: sent at once with preAuth, else as the answer to
        /// the server's challenge.
        /// </summary>
        public void SetCredentials(string username, string password, bool preAuth)
        {
            _credentials = new NetworkCredential(username, password);
            _preAuth = preAuth;
        }

        public void Connect()
        {
            _closing = false;
            _closeRaised = 0;
            _socket = new ClientWebSocket();
            _socket.Options.CollectHttpResponseDetails = true;
            foreach (string protocol in _protocols)
            {
                _socket.Options.AddSubProtocol(protocol);
            }
            if (CustomHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in CustomHeaders)
                {
                    _socket.Options.SetRequestHeader(header.Key, header.Value);
                }
            }
            if (_credentials != null)
            {
                if (_preAuth)
                {
                    string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials.UserName + ":" + _credentials.Password));
                    _socket.Options.SetRequestHeader("Authorization", "Basic " + basic);
                }
                else
                {
                    _socket.Options.Credentials = _credentials;
                }
            }

            try
            {
                _socket.ConnectAsync(_url, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                string status = _socket.HttpStatusCode != 0 ? string.Format(" ({0} {1})", (int)_socket.HttpStatusCode, _socket.HttpStatusCode) : "";
                RaiseError("Connect to " + _url + " failed" + status + ": " + ex.Message, ex);
                RaiseClose("An error has occurred during the opening handshake.");
                return;
            }

            Dictionary<string, string> received = new Dictionary<string, string>();
            IReadOnlyDictionary<string, IEnumerable<string>> responseHeaders = _socket.HttpResponseHeaders;
            foreach (string name in GetResCustomHeaderNames ?? new string[0])
            {
                KeyValuePair<string, IEnumerable<string>> header = responseHeaders.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
                if (header.Value != null)
                {
                    received[name] = string.Join(",", header.Value);
                }
            }
            ResponseCustomHeaders = received;

            try
            {
                OnOpen?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                RaiseError("An exception has occurred during the OnOpen event: " + ex.Message, ex);
            }
            ClientWebSocket socket = _socket;
            _receiving = Task.Run(() => Receive(socket));
        }

        /// <summary>
        /// Sends data as one binary message; throws when the connection is not open or the send
        /// fails.
        /// </summary>
        public void Send(byte[] data)
        {
            ClientWebSocket socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("The current state of the connection is not Open.");
            }
            _sendLock.Wait();
            try
            {
                socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Closes with the normal close code, waiting a while for the server's answer, then raises
        /// OnClose.
        /// </summary>
        public void Close()
        {
            ClientWebSocket socket = _socket;
            if (socket == null)
            {
                return;
            }
            _closing = true;
            try
            {
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    using (CancellationTokenSource timeout = new CancellationTokenSource(CloseTimeout))
                    {
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).GetAwaiter().GetResult();
                    }
                }
                if (_receiving != null && !_receiving.Wait(CloseTimeout))
                {
                    socket.Abort();
                }
            }
            catch (Exception ex)
            {
                socket.Abort();
                RaiseError("Close failed: " + ex.Message, ex);
            }
            RaiseClose("");
        }

        private async Task Receive(ClientWebSocket socket)
        {
            string reason = "";
            byte[] buffer = new byte[64 * 1024];
            try
            {
                MemoryStream message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = socket.CloseStatusDescription ?? "";
                        if (socket.State == WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        }
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        byte[] data = message.ToArray();
                        message.SetLength(0);
                        try
                        {
                            OnMessage?.Invoke(this, new MessageEventArgs(data));
                        }
                        catch (Exception ex)
                        {
                            RaiseError("An exception has occurred during an OnMessage event: " + ex.Message, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_closing)
                {
                    reason = "The connection was lost: " + ex.Message;
                    RaiseError(reason, ex);
                }
            }
            // A close asked for by Close is reported there, after this loop has ended.
            if (!_closing)
            {
                RaiseClose(reason);
            }
        }

        private void RaiseError(string message, Exception ex)
        {
            OnError?.Invoke(this, new ErrorEventArgs(message, ex));
        }

        private void RaiseClose(string reason)
        {
            if (Interlocked.Exchange(ref _closeRaised, 1) == 0)
            {
                try
                {
                    OnClose?.Invoke(this, new CloseEventArgs(reason));
                }
                catch (Exception ex)
                {
                    RaiseError("An exception has occurred during the OnClose event: " + ex.Message, ex);
                }
            }
        }
    }
}
