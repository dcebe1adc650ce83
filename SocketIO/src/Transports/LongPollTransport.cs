/*
 * Implements a long-poll transport over OWIN. Send queues outgoing payloads and wakes the open
 * poll. Poll holds one HTTP request open until data, a timeout, a cancellation or a disconnect
 * completes the current notifier, then writes what is queued as one response. A flag swapped with
 * Interlocked lets only one poll wait at a time, and a second concurrent poll disconnects the
 * transport. Several queued payloads are framed as delimiter, character count, delimiter, body,
 * and Received splits posted data in the same format, while subclasses decide how post bodies are
 * read and poll results written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using SocketIO.Utils;
using Microsoft.Extensions.Logging;
using TrouterLibrary.Interfaces;
using Common.Pooling;
using Common.Tracking;
using Common.DataStructures;
using Common.Awaiting;
using Common.Owin;
using Common.Timeouts;
using Microsoft.R9.Extensions.Diagnostics;

namespace SocketIO.Transports
{
    /// <summary>
    /// Pairs a queued payload with its optional request details, so TryDequeueMessages can later
    /// attach batch size and compression to each request.
    /// </summary>
    internal struct TransportData
    {
        public ArraySegment<byte> Data;
        public RequestDetails Details;
        public TransportData(ArraySegment<byte> data, RequestDetails details)
        {
            Data = data;
            Details = details;
        }
    }

    public abstract class LongPollTransport : ITransport
    {
        protected readonly ILogger _logger;
        // this is constructed fresh on each request, therefore
        // it is safe to keep a reference to it.
        private ResponseNotifyCompletion<PollStatus>                    _notifier;
        /// <summary>
        /// Send fills this queue from any thread, and only TryDequeueMessages inside Poll drains
        /// it; payloads stay queued until some poll takes them.
        /// </summary>
        private readonly ConcurrentQueue<TransportData>                 _sendQueue;
        /// <summary>
        /// A single static reply body, reused whenever a poll ends with nothing queued or is
        /// rejected as overlapping.
        /// </summary>
        private static readonly NonDisposableArraySegment<byte>         _noop = new NonDisposableArraySegment<byte>(Encoding.UTF8.GetBytes("8::"));
        /// <summary>
        /// Written before and after each length prefix in batched writes, and looked for at the
        /// start of posted data by Received.
        /// </summary>
        private static readonly byte[]                                  _frameDelimiter = Encoding.UTF8.GetBytes("�");
        private static readonly Task                                    _doneTask = Task.FromResult(0);
        /// <summary>
        /// Static placeholders that Scrub writes into the listener request's fields in place of the
        /// originals.
        /// </summary>
        private static readonly Stream                                  _nullStream = new MemoryStream(Array.Empty<byte>(), false);
        private static readonly CookieCollection                        _emptyCookies = new CookieCollection();
        private static readonly WebHeaderCollection                     _emptyHeaders = new WebHeaderCollection();
        private static readonly IPEndPoint                              _endPoint = new IPEndPoint(0, 0);
        /// <summary>
        /// Shared timer whose expiry completes a waiting notifier with TimedOut; Poll schedules it
        /// for LongPollDuration and cancels it once the wait ends.
        /// </summary>
        private static readonly MassTimer<ResponseNotifyCompletion<PollStatus>> _timeoutMassTimer = new MassTimer<ResponseNotifyCompletion<PollStatus>>(n => n.SetResult(PollStatus.TimedOut));
        /// <summary>
        /// Empty payload passed to OnDataReceived at the start of every poll.
        /// </summary>
        private static readonly ArraySegment<byte> _zeroArraySegment = new ArraySegment<byte>(Array.Empty<byte>());

        public abstract TransportType Type { get; }
        /// <summary>
        /// 0 while no poll is waiting and 1 while one is; Poll claims it with Interlocked.Exchange
        /// and releases it in a finally block.
        /// </summary>
        private int                                                     _semaphore;
        private readonly ISocketIOPerfCounters                          _perfCounters;

        protected abstract Task WritePollResult(IOwinContext context, ArraySegment<byte> result, CompressionDetails compression = null);
        protected abstract Task<IDisposableArraySegment<byte>> ReadPost(IOwinContext context);
        public LongPollTransport(ILoggerFactory loggerFactory, ISocketIOPerfCounters perfCounters)
        {
            _logger = loggerFactory.CreateLogger("LongPollTransport");
            // Gives Send and Disconnect a notifier to complete before the first poll arrives; each
            // poll then installs its own.
            _notifier = new ResponseNotifyCompletion<PollStatus>();
            _sendQueue = new ConcurrentQueue<TransportData>();
            _semaphore = 0;
            MemoryScrub = true;
            BufferPooling = false;
            _perfCounters = Throws.IfNull(perfCounters, nameof(perfCounters));
        }

        public TransportCloseReason CloseReason { get { return TransportCloseReason.Unknown; } }

        public bool MemoryScrub { get; set; }
        public bool BufferPooling {  get; set; }
        public TimeSpan LongPollDuration { get; set; }
        public TimeSpan TransmitTimeout { get; set; }
        public TimeSpan KeepAliveInterval { get; set; }

        public void Connect()
        {
            if (OnConnected != null)
            {
                OnConnected(this);
            }
        }

        /// <summary>
        /// Serves one long-poll request: it claims the single waiting slot, answers at once if data
        /// is queued, and otherwise waits on a fresh notifier. It then writes the dequeued batch or
        /// the no-op body, and finally raises OnDataSent or disconnects if the write failed.
        /// </summary>
        public async Task Poll(IOwinContext context)
        {
            try
			{
                // Every poll first raises OnDataReceived with an empty segment; an exception from
                // the handler is logged and the poll goes on.
                OnDataReceived?.Invoke(this, _zeroArraySegment, null);
			}
			catch (Exception e)
			{
                _logger.LogWarning("{e}", e);
            }

			try
			{
                if (context.Request.CallCancelled.IsCancellationRequested)
				{
					// nothing we can do; socket.io specs say 400, but can't
					// if the stream is already closed.
					return;
				}
			}
			catch (Exception)
			{
                //if HttpContext doesn't have a valid CallCancelled token,
                //don't try and get read previous poll data.
                //keep in the queue until another is available...
                return;
			}

            // Records whether the response already asked for Connection: close before Scrub can
            // remove the header dictionaries, so that value is restored when the response is
            // written.
            BeforeScrub(context);

            IDisposableArraySegment<byte>   result = null;
            List<RequestDetails> detailsList = null;
            PollStatus notifStatus;

            // Exchange returns the old value: 0 means this poll now owns the waiting slot, and 1
            // means another poll is still open, which leads to the overlapping branch.
            if (Interlocked.Exchange(ref _semaphore, 1) == 0)
            {
                try
                {
                    // A new notifier per poll, tied to this request's cancellation token, so an
                    // aborted request completes the wait with CallCancelled.
                    var notifier = new ResponseNotifyCompletion<PollStatus>();
                    context.Request.CallCancelled.Register(() => notifier.SetResult(PollStatus.CallCancelled));

                    // After this write, Send and Disconnect complete this poll's notifier instead
                    // of the previous one; Volatile.Write publishes the new reference to the
                    // threads that call them.
                    Volatile.Write(ref _notifier, notifier);

                    //TCP flow control of the socket will block sending data when congestion is
                    //encountered.  By sending data ASAP, it can increase the TCP sliding window
                    //or raise errors, disconnecting the socket.

                    if (TryDequeueMessages(out result, out detailsList))
                    {
                        // Data was already queued, so the scrub and the timer are skipped and the
                        // batch is written immediately.
                        notifStatus = PollStatus.SendingData;
                    }
                    else
                    {
                        if (MemoryScrub)
                        {
                            try
                            {
                                Scrub(context);
                            }
                            catch (Exception e)
                            {
                                _logger.LogWarning("{e}", e);
                            }
                        }

                        // If nothing completes the notifier within LongPollDuration, the timer
                        // sets TimedOut, and the poll then falls through to the dequeue-or-no-op
                        // reply.
                        var timerId = _timeoutMassTimer.Schedule(notifier, LongPollDuration);
                        try
                        {
                            //wait for a ping, send, or abort (keep alive) before sending response
                            _perfCounters.BeginLongPoll();
                            notifStatus = await notifier;
                            _perfCounters.EndLongPoll();
                            _logger.LogTrace("Long poll: {notifStatus}", notifStatus);
                        }
                        finally
                        {
                            // Cancelling in finally removes the scheduled entry even when the
                            // await throws.
                            _timeoutMassTimer.Cancel(timerId);
                        }
                    }
                }
                catch (ObjectDisposedException ode)
                {
                    // A disposed request object during setup or waiting is treated as a cancelled
                    // call, which disconnects the transport below.
                    _logger.LogTrace("{ode}", ode);
                    notifStatus = PollStatus.CallCancelled;
                }
                finally
                {
                    // The slot is released before the response is written, so the next poll can
                    // start waiting while this one is still writing.
                    Volatile.Write(ref _semaphore, 0);
                }
            }
            else
            {
                // disconnect this now since we do not want the client waiting
                // (possibly long time) until it times-out for nothing...
                Disconnect();
                notifStatus = PollStatus.OverlappingPoll;
                _logger.LogTrace("Disconnected long poll transport due to overlapping request");
            }

            // A cancelled call gets no response at all; the transport is disconnected instead.
            if (notifStatus == PollStatus.CallCancelled)
            {
                Disconnect();
                return;
            }
            // An overlapping poll always gets the no-op body. Any other status, whether data,
            // timeout or disconnect, dequeues again because data may have arrived during the wait,
            // and the poll replies with no-op only if the queue is still empty.
            if (notifStatus == PollStatus.OverlappingPoll)
            {
                result = _noop;
            }
            else if (result == null && !TryDequeueMessages(out result, out detailsList))
            {
                result = _noop;
            }

            // OnDataSent is raised inside this block, before the result is disposed at its end.
            using (result)
            {
                bool writeSuccess = false;
                try
                {
                    if (MemoryScrub)
                    {
                        // Scrub removed the OWIN header dictionaries, so empty ones are put back
                        // before the Connection header is set below.
                        Descrub(context);
                    }
                    context.Response.Headers["Connection"] = _hadConnectionCloseBeforeScrub ? "close" : "keep-alive";
                    context.DoNotCache();
                    // The flag is cleared once it has been applied, so the next poll starts from
                    // what BeforeScrub records.
                    _hadConnectionCloseBeforeScrub = false;

                    // The writer and every batched request share one CompressionDetails object.
                    // BatchSize is the count of non-null details: three sends that carried details
                    // give 3, and a send without details is not counted.
                    var cd = new CompressionDetails(null, null);
                    var writeTask = WritePollResult(context, result.ArraySegment, cd);
                    // The details are updated while the write is already under way; the await
                    // below is what observes its outcome.
                    if (detailsList != null)
                    {
                        foreach (var details in detailsList)
                        {
                            if (details != null)
                            {
                                details.Compression = cd;
                                details.BatchSize = detailsList.Count;
                            }
                        }
                    }
                    await writeTask.ConfigureAwait(false);
                    writeSuccess = true;
                }
                catch (AggregateException ae)
                {
                    // Only the first inner exception decides how the failure is logged. A protocol
                    // violation (a body length mismatch) and unknown errors are logged as errors,
                    // while a disposed object is only traced.
                    var ex = ae.InnerException;
                    if (ex is ProtocolViolationException)
                    {
                        // Content-Length doesn't match the length of result
                        var str = string.Empty;
                        try
                        {
                            str = Encoding.UTF8.GetString(result.Array, result.Offset, result.Count);
                        }
                        catch (Exception)
                        {
                        }
                        _logger.LogError("ProtocolViolationException. Content-Length: {Count}, Type: {Type}", result.Count, Type);
                    }
                    else if (ex is ObjectDisposedException)
                    {
                        _logger.LogTrace("{x}", ex);
					}
					else
					{
                        _logger.LogError("{ae}", ae);
					}
				}
                catch (IOException ioe)
				{
                    // Client aborts surface as IOException or HttpListenerException and are only
                    // traced; like every caught failure, they leave writeSuccess false, so the
                    // transport disconnects below.
                    _logger.LogTrace("{ioe}", ioe);
				}
                catch (HttpListenerException he)
                {
                    _logger.LogTrace("{le}", he);
                    //{System.Net.HttpListenerException (0x80004005): The I/O operation has been aborted because of either a thread exit or an application request
                }
                catch (Exception ex)
                {
                    _logger.LogError("{e}", ex);
                }

                if (writeSuccess)
                {
                    try
                    {
                        OnDataSent?.Invoke(this, result.ArraySegment);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning("{e}", e);
                    }
                }
                else
                {
                    //if we fail to write poll result, we must disconnect
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Takes everything currently queued. A single payload is returned wrapping its original
        /// segment, while two or more are copied into a new buffer, each framed as delimiter,
        /// decimal character count, delimiter, bytes. Returns false with null outputs when the
        /// queue is empty.
        /// </summary>
        private bool TryDequeueMessages(out IDisposableArraySegment<byte> result, out List<RequestDetails> detailsList)
        {
            result = null;
            detailsList = null;
            if (_sendQueue.TryDequeue(out var transportData))
            {
                //we got at least 1 queued send request; if more are queued, we create a StreamWriter (using framing) 
                //for the first and subsequent send requests.  It is this multiplexing that improves throughput.

                // streamWriter is not disposed so that its underlying buffer is preserved in: result.Array
                SlabOutputStream streamWriter = null;
				// The details list is created even for a single payload, so Poll can set BatchSize
				// on it.
				detailsList = new List<RequestDetails>();
				while (_sendQueue.TryDequeue(out var nextData))
                {
                    // The first payload is framed only once a second one turns up, so a lone
                    // payload goes out without any framing.
                    if (streamWriter == null)
                    {
                        streamWriter = new SlabOutputStream();

                        // The prefix counts UTF-8 characters, not bytes, which matches the check
                        // in Received: "é" is two bytes but gets the prefix 1.
                        var chars = Encoding.UTF8.GetCharCount(transportData.Data.Array, transportData.Data.Offset, transportData.Data.Count);
                        streamWriter.Write(_frameDelimiter);
                        streamWriter.Write(Encoding.UTF8.GetBytes(chars.ToString()));
                        streamWriter.Write(_frameDelimiter);
                        streamWriter.Write(transportData.Data.Array, transportData.Data.Offset, transportData.Data.Count);

						if (transportData.Details != null)
						{
							detailsList.Add(transportData.Details);
						}
					}

					var nextChars = Encoding.UTF8.GetCharCount(nextData.Data.Array, nextData.Data.Offset, nextData.Data.Count);
					streamWriter.Write(_frameDelimiter);
					streamWriter.Write(Encoding.UTF8.GetBytes(nextChars.ToString()));
					streamWriter.Write(_frameDelimiter);
                    streamWriter.Write(nextData.Data.Array, nextData.Data.Offset, nextData.Data.Count);

                    if (nextData.Details != null)
                    {
                        detailsList.Add(nextData.Details);
                    }
                }

                if(streamWriter != null)
				{
                    // The buffer is detached before the stream is disposed, so the result keeps
                    // the framed bytes.
                    result = streamWriter.DetachBuffer();
                    streamWriter.Dispose();
				}
                else
				{
                    // Single-payload case: the caller's segment is sent as-is, without a copy.
                    result = new NonDisposableArraySegment<byte>(transportData.Data);
                    if (transportData.Details != null)
                    {
                        detailsList.Add(transportData.Details);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the posted body and passes it to Received with the request's timing, then replies
        /// with the body "1". A failed reply is logged and not rethrown.
        /// </summary>
        public async Task Post(IOwinContext context)
        {
            using (var posted = await ReadPost(context).ConfigureAwait(false))
            {
                Received(posted.ArraySegment, context.GetTimingDetails());

                context.Response.ContentType = "text/plain; charset=UTF-8";

                try
				{
                    await context.WriteAsyncText("1").ConfigureAwait(false);
                }
                catch (HttpListenerException he)
				{
                    _logger.LogTrace("{le}", he);
				}
                catch (Exception e)
                {
                    _logger.LogError(e.ToString());
                }
            }
        }

        /// <summary>
        /// Completes whichever notifier is current with Disconnected, which wakes a waiting poll so
        /// it replies, and then raises OnDisconnected.
        /// </summary>
        public void Disconnect()
        {
            _notifier.SetResult(PollStatus.Disconnected);
			Disconnected();
        }

        private void Disconnected()
        {
            OnDisconnected?.Invoke(this);
        }

        /// <summary>
        /// Never touches the network: the payload is queued, and SendingData wakes a waiting poll.
        /// If no poll is open, the data waits for the next one, which checks the queue before it
        /// waits.
        /// </summary>
        public Task Send(ArraySegment<byte> data, RequestDetails details = null)
        {
            _sendQueue.Enqueue(new TransportData(data, details));
            // wait for a signal before streaming out...
            _notifier.SetResult(PollStatus.SendingData);
            return _doneTask;
        }

        /// <summary>
        /// Data that does not start with the frame delimiter goes to OnDataReceived whole; framed
        /// data is split, and each frame is delivered separately.
        /// </summary>
        public void Received(ArraySegment<byte> data, TimingDetails timing)
        {
            // node.js attempts to JSON.parse the data, if we provide 
            // multiple messages per write.

            if (OnDataReceived == null)
                return;

            if (data.StartsWith(_frameDelimiter))
            {
                // multiplexed data
                for (int o = data.Offset; o < data.Offset + data.Count;)
                {
                    // Steps past the opening delimiter, so o points at the decimal length.
                    o += _frameDelimiter.Length;
                    // should end with another delim
                    var lenDelimIndex = data.IndexOf(_frameDelimiter, o);
                    // A missing closing delimiter or a non-numeric length ends parsing; frames
                    // already delivered stay delivered.
                    if (lenDelimIndex < 0)
                        break;
                    // calculate json length to ensure delim is included...
                    if (!int.TryParse(Encoding.UTF8.GetString(data.Array, o, lenDelimIndex - o), out var sz))
                        break;

                    lenDelimIndex += _frameDelimiter.Length;
                    int n;
                    // A body may itself contain the delimiter, so candidate ends are tried in
                    // turn, each being the next delimiter or the end of the data. For example,
                    // prefix 2 followed by "ab" and the next frame's delimiter counts 2 characters
                    // up to that delimiter, so "ab" is delivered and o moves to that delimiter.
                    for (n = lenDelimIndex; n < data.Offset + data.Count;)
                    {
                        n = data.IndexOf(_frameDelimiter, n);
                        if (n < 0)
                            // blank delim; use count
                            n = data.Offset + data.Count;
                        if (Encoding.UTF8.GetCharCount(data.Array, lenDelimIndex, n - lenDelimIndex) == sz)
                        {
                            try
                            {
                                OnDataReceived(this, new ArraySegment<byte>(data.Array, lenDelimIndex, n - lenDelimIndex), timing);
                            }
                            catch (Exception e)
                            {
                                _logger.LogWarning("{e}", e);
                            }
                            break;
                        }
                        // The count did not match, so the search steps past this delimiter and
                        // tries the next one.
                        n += _frameDelimiter.Length;
                    }
                    // continue outer loop
                    o = n;
                }
            }
            else
            {
                try
                {
                    OnDataReceived(this, data, timing);
                }
                catch (Exception e)
                {
                    _logger.LogWarning("{e}", e);
                }
            }
        }

        public Action<ITransport, ArraySegment<byte>, TimingDetails> OnDataReceived { get; set; }
        public Action<ITransport, ArraySegment<byte>> OnDataSent { get; set; }
        public Action<ITransport> OnConnected { get; set; }
        public Action<ITransport> OnDisconnected { get; set; }
        public Action<ITransport> OnConnectTimedOut { get; set; }

        private bool _hadConnectionCloseBeforeScrub;
        protected virtual void BeforeScrub(IOwinContext context)
        {
            // A null Response gives false.
            _hadConnectionCloseBeforeScrub = context.Response?.Headers["Connection"] == "close";
        }

        /// <summary>
        /// Clears request data from the OWIN environment. When the host exposes an
        /// HttpListenerContext, it also overwrites named private fields of the listener request and
        /// its Uri. It runs only while a poll waits with nothing queued and MemoryScrub is on.
        /// </summary>
        private static void Scrub(IOwinContext owinCtx)
        {
            // Remove the networking classes from memory
            var httpListenerContext = owinCtx.Get<HttpListenerContext>("System.Net.HttpListenerContext");

            if (null != httpListenerContext)
            {
                var httpListenerRequest = httpListenerContext.Request;
                var uri = httpListenerRequest.Url;

                ScrubField(uri, "m_String", string.Empty);
                ScrubField(uri, "m_Info", null);
                ScrubField(uri, "m_Syntax", null);

                ScrubField(httpListenerRequest, "m_RawUrl", string.Empty);
                ScrubField(httpListenerRequest, "m_CookedUrlHost", string.Empty);
                ScrubField(httpListenerRequest, "m_CookedUrlPath", string.Empty);
                ScrubField(httpListenerRequest, "m_CookedUrlQuery", string.Empty);
                ScrubField(httpListenerRequest, "m_RequestUri", null);
                ScrubField(httpListenerRequest, "m_LocalEndPoint", _endPoint);
                ScrubField(httpListenerRequest, "m_RemoteEndPoint", _endPoint);

                ScrubField(httpListenerRequest, "m_RequestStream", _nullStream);
                ScrubField(httpListenerRequest, "m_WebHeaders", _emptyHeaders);
                ScrubField(httpListenerRequest, "m_Cookies", _emptyCookies);
            }

            // The header dictionaries are removed here, so Descrub must put new ones back before
            // Poll touches response headers.
            owinCtx.Environment.Remove("owin.RequestBody");
            owinCtx.Environment.Remove("owin.TraceOutput");

            // Change some members
            owinCtx.Set("owin.RequestPath", string.Empty);
            owinCtx.Set("owin.RequestQueryString", string.Empty);
            owinCtx.Environment.Remove("owin.RequestHeaders");
            owinCtx.Environment.Remove("owin.ResponseHeaders");
            owinCtx.Set("host.AppName", string.Empty);
            owinCtx.Set("host.AppMode", string.Empty);
            owinCtx.Set("Microsoft.Owin.Query#text", string.Empty);
            owinCtx.Set("server.LocalIpAddress", string.Empty);
            owinCtx.Set("server.RemoteIpAddress", string.Empty);
        }

        private static void Descrub(IOwinContext owinCtx)
        {
            owinCtx.Environment["owin.RequestHeaders"] = new HeaderDictionary(new Dictionary<string, string[]>());
            owinCtx.Environment["owin.ResponseHeaders"] = new HeaderDictionary(new Dictionary<string, string[]>());
        }

        /// <summary>
        /// Sets an instance field by name through reflection; a name that does not exist on the
        /// object's runtime type is skipped without error.
        /// </summary>
        private static void ScrubField(object obj, string name, object value = null)
        {
            var field = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(obj, value);
            }
        }
    }
}
