using System.Net;

namespace Common.Owin
{
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Common.DataStructures;
using Common.Pooling;
using Microsoft.Owin;

    /// <summary>
    /// Middleware to decompress GZIP request.
    /// </summary>
    public class GzipDecompressorMiddleware : OwinMiddleware
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="next">next OwinMiddleware to use</param>
        public GzipDecompressorMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        /// <summary>
        /// Invokes the middleware
        /// </summary>
        /// <param name="context">the Owin context</param>
        public override async Task Invoke(IOwinContext context)
        {
            string? contentEncoding = context.Request.Headers["Content-Encoding"];

            if (contentEncoding == null || contentEncoding != "gzip")
            {
                await Next.Invoke(context).ConfigureAwait(false);
                return;
            }

            IDisposableArraySegment<byte> seg;
            using (var stream = new SlabOutputStream())
            {
                await stream.WriteAsync(context.Request.Body, Int32.MaxValue).ConfigureAwait(false);
                seg = stream.DetachBuffer();
            }

            Exception? exc = null;
            bool withinLimit = false;

            IDisposableArraySegment<byte>? decompressedSeg = null;

            using (seg)
            using (var ms = new MemoryStream(seg.Array, seg.Offset, seg.Count))
            using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
            using (var stream = new SlabOutputStream())
            {
                try
                {
                    // Inflated at most to the largest body a Trouter request carries.
                    withinLimit = await stream.WriteAsync(gzip, TrouterRequest._MaxBodyLength).ConfigureAwait(false);

                    decompressedSeg = stream.DetachBuffer();
                }
                catch (Exception ex)
                {
                    exc = ex;
                }
            }

            if (exc != null)
            {
                await context.WriteAsyncStatusCode(HttpStatusCode.BadRequest, false).ConfigureAwait(false);
                return;
            }

            if (!withinLimit)
            {
                decompressedSeg.Dispose();
                await context.WriteAsyncStatusCode(HttpStatusCode.RequestEntityTooLarge, false).ConfigureAwait(false);
                return;
            }

            context.Request.Headers.Remove("Content-Encoding");

            context.Request.Body = new MemoryStream(decompressedSeg.Array, decompressedSeg.Offset, decompressedSeg.Count, false, true);

            using (decompressedSeg)
            {
                await Next.Invoke(context).ConfigureAwait(false);
            }
        }
    }
}
