using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TrouterHost.Tests
{
    /// <summary>
    /// A small socket.io 0.9 client of the Trouter: handshake, websocket or xhr-polling transport,
    /// heartbeats answered, forwarded requests ("3:::" messages) answered by a handler, events sent.
    /// </summary>
    public sealed class SocketIoClient : IAsyncDisposable
    {
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private ClientWebSocket _webSocket;
        private Task _receiving;
        private string _pollUrl;

        public SocketIoClient(HttpClient http, string baseUrl)
        {
            _http = http;
            _baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>Every frame received, in order.</summary>
        public BlockingCollection<string> Frames { get; } = new BlockingCollection<string>();

        /// <summary>The forwarded requests received.</summary>
        public BlockingCollection<JObject> Requests { get; } = new BlockingCollection<JObject>();

        /// <summary>Answers a forwarded request with (status, body); by default 200 and "echo:" + the request body.</summary>
        public Func<JObject, (int Status, string Body)> Handler { get; set; } = request => (200, "echo:" + (string)request["body"]);

        public int Heartbeats;

        /// <summary>The socket.io handshake of the allocation's connect parameters; returns the socket id.</summary>
        public static Dictionary<string, string> ConnectQuery(JObject allocation, string version = "v4", string epid = "ep1")
        {
            var query = ((JObject)allocation["connectparams"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
            query["v"] = version;
            query["con_num"] = "1";
            query["epid"] = epid;
            query["tc"] = "{\"ua\":\"tests\",\"v\":\"1.0\",\"cv\":\"1.0\"}";
            return query;
        }

        public static string QueryString(IDictionary<string, string> query)
        {
            return string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }

        public async Task<string> HandshakeAsync(IDictionary<string, string> query)
        {
            string answer = await _http.GetStringAsync(_baseUrl + "/socket.io/1/?" + QueryString(query));
            return answer.Split(':')[0];
        }

        public async Task ConnectWebSocketAsync(string path, IDictionary<string, string> headers = null)
        {
            _webSocket = new ClientWebSocket();
            _webSocket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                _webSocket.Options.SetRequestHeader(header.Key, header.Value);
            }
            await _webSocket.ConnectAsync(new Uri(_baseUrl.Replace("https://", "wss://") + path), _closing.Token);
            _receiving = Task.Run(ReceiveWebSocketAsync);
        }

        public void StartPolling(string path)
        {
            _pollUrl = _baseUrl + path;
            _receiving = Task.Run(PollAsync);
        }

        public Task SendAsync(string frame)
        {
            if (_webSocket != null)
            {
                return _webSocket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, _closing.Token);
            }
            return _http.PostAsync(_pollUrl, new StringContent(frame, Encoding.UTF8, "text/plain"), _closing.Token);
        }

        public Task EmitAsync(string name, JToken arg)
        {
            return SendAsync("5:::" + new JObject { ["name"] = name, ["args"] = new JArray(arg) }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Waits for a frame that starts with the prefix (and holds the text, when one is given).</summary>
        public string WaitFor(string prefix, TimeSpan timeout, string contains = null)
        {
            var until = DateTime.UtcNow + timeout;
            while (Frames.TryTake(out string frame, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (frame.StartsWith(prefix, StringComparison.Ordinal) && (contains == null || frame.Contains(contains, StringComparison.Ordinal)))
                {
                    return frame;
                }
            }
            throw new TimeoutException("No frame starting with " + prefix);
        }

        private async Task ReceiveWebSocketAsync()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (_webSocket.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _webSocket.ReceiveAsync(buffer, _closing.Token);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    await OnFrameAsync(text.ToString());
                }
            }
            catch (Exception) when (_closing.IsCancellationRequested || _webSocket.State != WebSocketState.Open)
            {
            }
            finally
            {
                Frames.Add("0::closed");
            }
        }

        private async Task PollAsync()
        {
            try
            {
                while (!_closing.IsCancellationRequested)
                {
                    using HttpResponseMessage response = await _http.GetAsync(_pollUrl, _closing.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        break;
                    }
                    foreach (string frame in SplitPayload(await response.Content.ReadAsStringAsync()))
                    {
                        await OnFrameAsync(frame);
                    }
                }
            }
            catch (Exception) when (_closing.IsCancellationRequested)
            {
            }
            finally
            {
                Frames.Add("0::closed");
            }
        }

        /// <summary>A long-poll answer holds one frame, or several each as U+FFFD length U+FFFD frame.</summary>
        private static IEnumerable<string> SplitPayload(string payload)
        {
            if (payload.Length == 0)
            {
                yield break;
            }
            if (payload[0] != '\ufffd')
            {
                yield return payload;
                yield break;
            }
            int index = 0;
            while (index < payload.Length)
            {
                int end = payload.IndexOf('\ufffd', index + 1);
                int length = int.Parse(payload.Substring(index + 1, end - index - 1));
                yield return payload.Substring(end + 1, length);
                index = end + 1 + length;
            }
        }

        private async Task OnFrameAsync(string frame)
        {
            if (frame.StartsWith("2::", StringComparison.Ordinal))
            {
                Interlocked.Increment(ref Heartbeats);
                await SendAsync("2::");
            }
            else if (frame.StartsWith("3:::", StringComparison.Ordinal))
            {
                JObject request = JObject.Parse(frame.Substring(4));
                Requests.Add(request);
                (int status, string body) = Handler(request);
                if (status > 0)
                {
                    var headers = new JObject { ["Content-Type"] = "text/plain" };
                    if (request["headers"]?["trouter-request"] != null)
                    {
                        headers["trouter-request"] = request["headers"]["trouter-request"];
                    }
                    await SendAsync("3:::" + new JObject { ["id"] = request["id"], ["status"] = status, ["headers"] = headers, ["body"] = body }.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            Frames.Add(frame);
        }

        public async ValueTask DisposeAsync()
        {
            _closing.Cancel();
            if (_webSocket != null)
            {
                _webSocket.Abort();
                _webSocket.Dispose();
            }
            if (_receiving != null)
            {
                await Task.WhenAny(_receiving, Task.Delay(5000));
            }
        }
    }
}
