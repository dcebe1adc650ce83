/*
 * Buffers each request body up to a size limit within a time limit before the rest of the pipeline
 * sees it. A declared Content-Length above the limit is rejected with 413 without reading.
 * Otherwise the body is read into a pooled slab, and the outcome picks the path: a body that fits
 * replaces the request stream with an in-memory copy, an empty body passes through, a body past
 * the limit gets 413, a read that runs out of time gets 408, and an IO failure gets 400. Rejected
 * requests also report a metric name and have their HttpListener response aborted, and they never
 * reach Next.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.Pooling;
using Microsoft.Owin;
using Microsoft.Extensions.Logging;

namespace Common.Owin
{
    /// <summary>
    /// Middleware to provides protection for Server Timeout and out of memory issues - helps ignore problematic large requests.
    /// If you don't retrieve the content there is not really much we can do to determine you don't want it, so instead
    /// we will just cut you off at a maximum of X bytes.
    /// If the Content-Length is also provided (we don't need that),
    /// we can check for that and presume that we should immediately reject that as we would when reading
    /// the X bytes
    /// </summary>
    public class LargeRequestProtectorMiddleware : OwinMiddleware
    {
        private readonly int _maxSize;
        private readonly TimeSpan _maxTime;
        private readonly ILogger _logger;
        /// <summary>
        /// False when either limit is zero or negative; every request then passes through unread.
        /// </summary>
        private readonly bool _enabled;

        private readonly Action<string, IOwinRequest> _sendMetricsAction;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="next">next OwinMiddleware to use</param>
        /// <param name="loggerFactory">To build usable logger</param>
        /// <param name="maxSizeInBytes">max size allowed for each request in bytes</param>
        /// <param name="maxTime">the amount of wall clock time you want the large request protector to consider</param>
        /// <param name="sendMetrics">send count and gauge metrics</param>
        public LargeRequestProtectorMiddleware(OwinMiddleware next, ILoggerFactory loggerFactory, int maxSizeInBytes, TimeSpan maxTime, Action<string, IOwinRequest> sendMetrics)
            : base(next)
        {
            _logger = loggerFactory.CreateLogger("LargeRequestProtector");
            _maxSize = maxSizeInBytes;
            _maxTime = maxTime;
            _enabled = _maxSize > 0 && _maxTime.TotalMilliseconds > 0;
            _sendMetricsAction = sendMetrics;
        }

        /// <summary>
        /// Invokes the middleware
        /// </summary>
        /// <param name="context">the Owin context</param>
        public override async Task Invoke(IOwinContext context)
        {
           
            //Do nothing
            if (!_enabled || context.Request.Body == null || !context.Request.Body.CanRead)
            {
                await Next.Invoke(context).ConfigureAwait(false); // continue
                return;
            }

            int length;
            // A missing or unparsable Content-Length counts as 0, so the body is still read and
            // limited by the bytes actually received.
            if (!Int32.TryParse(context.Request.Headers["Content-Length"], out length))
            {
                length = 0;
            }

            bool streamReadTimedOut = false;
            bool streamReadFailed = false;
            IDisposableArraySegment<byte>? seg = null;

            // One timer covers the whole read, first byte included. With a 30 second limit, for
            // example, a slow client is cut off 30 seconds after reading began, however many bytes
            // have arrived.
            using (var timeout = new CancellationTokenSource(_maxTime))
            {
                using (var slabStream = new SlabOutputStream())
                {
                    //Is the length we got a true value?
                    var cancellationToken = timeout.Token;
                    // A declared length over the limit skips the read entirely, and seg stays null
                    // for the 413 branch. For example, with a limit of 1,048,576 bytes,
                    // Content-Length 2,000,000 is rejected at once.
                    if (length <= _maxSize)
                    {
                        try
                        {
                            // Reading one byte first tells an empty body apart from one with
                            // content before anything is written to the slab.
                            byte[] tiny = new byte[1];
                            var bytesRead = await context.Request.Body.ReadAsync(tiny, 0, 1, cancellationToken).ConfigureAwait(false);
                            if (bytesRead <= 0)
                            {
                                // The Content-Lenght was a lier
                                seg = NonDisposableArraySegment<byte>.Empty;
                            }
                            else
                            {
                                slabStream.Write(tiny);

                                // The remaining budget is the limit minus the byte already read,
                                // so the total kept never exceeds _maxSize. A false result leaves
                                // seg null: if the timer fired, it is reported as a timeout;
                                // otherwise it reaches the 413 branch below.
                                if (await slabStream.WriteAsync(context.Request.Body, _maxSize - tiny.Length, cancellationToken).ConfigureAwait(false))
                                {
                                    seg = slabStream.DetachBuffer();
                                }
                                else
                                {
                                    streamReadTimedOut = timeout.IsCancellationRequested;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            streamReadTimedOut = true;
                        }
                        catch (IOException ex)
                        {
                            streamReadFailed = true;
                            _logger.LogTrace(ex, "IO exception on path '{LocalPath}'", context.Request.GetUri().LocalPath);
                        }


                        // Each failure path writes its status, reports a metric and aborts the
                        // connection, and none of them calls Next.
                        if (streamReadTimedOut)
                        {
                            _logger.LogTrace("Request timeout: {LocalPath}", context.Request.GetUri().LocalPath);
                            await context.WriteAsyncStatusCode(HttpStatusCode.RequestTimeout).ConfigureAwait(false);
                            _sendMetricsAction?.Invoke("Timeout", context.Request);
                            AbortContext(context);
                        }
                        else if (streamReadFailed)
                        {
                            _sendMetricsAction?.Invoke("CantReadRequestBody", context.Request);
                            await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest).ConfigureAwait(false);
                            AbortContext(context);
                        }
                        //else let it flow to buffer length check
                    }

                    //buffer should never be null from here down as long as we don't have a read timeout
                    if (seg == null && !streamReadTimedOut && !streamReadFailed)
                    {
                        _logger.LogTrace("Request too large: {LocalPath}", context.Request.GetUri().LocalPath);
                        await context.WriteAsyncStatusCode(HttpStatusCode.RequestEntityTooLarge).ConfigureAwait(false);
                        _sendMetricsAction?.Invoke("SizeLimitExceeded", context.Request);
                        AbortContext(context);
                    }
                }

                if (seg != null)
                {
                    // An empty segment is disposed, and the original body stream goes down the
                    // pipeline unchanged.
                    if (seg.Count == 0)
                    {
                        seg.Dispose();
                        await Next.Invoke(context).ConfigureAwait(false); // continue with an empty stream
                        return;
                    }
                    // allocating a memory stream here is gross, but the HTTP framework typically enforces a SeekableMemoryStream, no matter what steps we take to pass them this stream  
                    using (seg)
                    {
                        // The pooled buffer backs the new body stream until Next returns, when the
                        // using block disposes it.
                        context.Request.Body = new MemoryStream(seg.Array, seg.Offset, seg.Count, false, true);
                        await Next.Invoke(context).ConfigureAwait(false); // continue
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// abort a specific context
        /// </summary>
        /// <param name="context">the Owin context</param>
        private static void AbortContext(IOwinContext context)
        {
            // exist only in the original HttpListenerContext
            context.Get<HttpListenerContext>("System.Net.HttpListenerContext")?.Response.Abort();
        }
    }
}
