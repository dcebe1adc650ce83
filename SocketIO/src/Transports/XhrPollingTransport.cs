/*
 * Long-polling transport that answers polls with a plain-text UTF-8 body and reads posted request
 * bodies into a buffer, capped by the configured message size limit. The poll and post flow
 * belongs to LongPollTransport. This class supplies the write and read steps and the transport
 * type.
 */
namespace SocketIO.Transports
{
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    using Common.Owin;
    using Common.Pooling;
    using Common.Tracking;

    using Microsoft.Extensions.Logging;
    using Microsoft.Owin;
    using Microsoft.R9.Extensions.Diagnostics;

    using SocketIO.Bootstrap;

    using TrouterLibrary.Interfaces;

    public class XhrPollingTransport : LongPollTransport
    {
        private readonly SocketIOConfig _socketIOConfig;

        public XhrPollingTransport(
            ILoggerFactory loggerFactory,
            SocketIOConfig socketIOConfig)
            : base(loggerFactory, socketIOConfig.PerfCounters)
        {
            _socketIOConfig = Throws.IfNull(socketIOConfig, nameof(socketIOConfig));
        }

        public override TransportType Type => TransportType.XhrPolling;

        protected override Task WritePollResult(
            IOwinContext context,
            ArraySegment<byte> result,
            CompressionDetails compression = null)
        {
            context.Response.ContentType = "text/plain; charset=UTF-8";
            // The length is set from the uncompressed segment before the write, which may compress
            // when CompressLongPollResponse is on.
            context.Response.ContentLength = result.Count;

            return context.WriteAsyncByteArray(result, _socketIOConfig.CompressLongPollResponse, compression);
        }

        protected override async Task<IDisposableArraySegment<byte>> ReadPost(IOwinContext context)
        {
            using (var outStream = new SlabOutputStream(CancellationToken.None))
            {
                // A limit of zero or less means no limit, and larger limits are clamped to
                // int.MaxValue; for example 1,048,576 stays 1,048,576, while 0 becomes
                // int.MaxValue.
                var sizeLimit = _socketIOConfig.MessageSizeLimitInBytes > 0
                    ? (int)Math.Min(_socketIOConfig.MessageSizeLimitInBytes, int.MaxValue)
                    : int.MaxValue;
                await outStream.WriteAsync(context.Request.Body, sizeLimit).ConfigureAwait(false);
                // The returned segment is disposable, so the caller owns it and must dispose it.
                return outStream.DetachBuffer();
            }
        }
    }
}
