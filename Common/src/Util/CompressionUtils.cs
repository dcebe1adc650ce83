#nullable enable
namespace Common.Util
{
    using System;
    using System.Buffers;
    using System.IO;
    using System.Threading.Tasks;
    using Common.Pooling;
    using System.IO.Compression;
    using Microsoft.Owin;
    using Microsoft.R9.Extensions.Diagnostics;

    /// <summary>
    /// Compression helpers.
    /// </summary>
    public static class CompressionUtils
    {
        /// <summary/>
        public const string DeflateScheme = "deflate";

        /// <summary/>
        public const string GzipScheme = "gzip";

        /// @returns null if no acceptable encoding was specified
        public static string? GetEncodingFromRequest(IOwinRequest request)
        {
            // Returns null when the header is absent, empty or whitespace.
            string? acceptedEncodingHeader = request.Headers["Accept-Encoding"];
            if (string.IsNullOrWhiteSpace(acceptedEncodingHeader))
            {
                return null;
            }

            // https://tools.ietf.org/html/rfc7231#section-5.3.4
            if (acceptedEncodingHeader.Contains(DeflateScheme) &&
               !acceptedEncodingHeader.Contains(DeflateScheme + ";q=0"))
            {
                return DeflateScheme;
            }

            if (acceptedEncodingHeader.Contains(GzipScheme) &&
               !acceptedEncodingHeader.Contains(GzipScheme + ";q=0"))
            {
                return GzipScheme;
            }

            return null;
        }

        /// <summary>
        /// Checks if given scheme is supported
        /// </summary>
        public static bool IsSchemeSupported(string? s)
            => s == DeflateScheme || s == GzipScheme;

        /// <summary>
        /// Decompress the input stream using the provided compression encoding
        /// </summary>
        /// <param name="scheme">One of supported compression encodings (deflate or gzip)</param>
        /// <param name="inputStream">Compressed input stream</param>
        /// <param name="outputStream">Output stream</param>
        public static async Task DecompressUsingScheme(string scheme, Stream inputStream, Stream outputStream)
        {
            // Arguments are checked before the decompression stream is created, so a bad call
            // leaves inputStream untouched.
            Throws.IfNull(inputStream, nameof(inputStream));
            if (!inputStream.CanRead)
            {
                Throws.ArgumentException(nameof(inputStream), "the given input stream is not readable");
            }

            if (!IsSchemeSupported(scheme))
            {
                Throws.ArgumentException(nameof(scheme), "compression scheme " + scheme + " not supported");
            }

            // Created without leaveOpen, so disposing the decompressor also closes inputStream.
            var compressedStream = scheme == DeflateScheme ? (Stream)new DeflateStream(inputStream, CompressionMode.Decompress) : new GZipStream(inputStream, CompressionMode.Decompress);

            using (compressedStream)
            {
                await compressedStream.CopyToAsync(outputStream).ConfigureAwait(false);
                // Close inside using is redundant with Dispose, which closes the stream again
                // without error.
                compressedStream.Close();
            }
        }
        
        /// <summary>
        /// Compress the input array using the specified compression encoding.
        /// </summary>
        /// <param name="scheme">One of the supported compression encodings (deflate or gzip)</param>
        /// <param name="data">Input data, as an array segment</param>
        /// <param name="sos">The slab output stream from which output stream and buffer are taken (output stream must be empty)</param>
        /// <returns>The compressed input, which is stored in a disposable-returning-to-pool array - make sure to dispose after use - the sum of buffer size in the SOS is adjusted.</returns>
        public static IDisposableArraySegment<byte> CompressIntoDisposableArray(string scheme, ArraySegment<byte> data, SlabOutputStream sos)
        {
            // leaveOpen is true so that closing the compressor flushes its final block into sos
            // without closing sos, whose buffer is detached afterwards.
            Stream CreateStream(string s, SlabOutputStream o)
                => s == DeflateScheme ? (Stream)new DeflateStream(o, CompressionMode.Compress, true)
                                      : new GZipStream(o, CompressionMode.Compress, true);

            if (!IsSchemeSupported(scheme))
            {
                Throws.ArgumentException(nameof(scheme), "compression scheme " + scheme + " not supported");
            }

            using (var output = CreateStream(scheme, sos))
            {
                // Assumes data.Array is non-null; a default ArraySegment has a null array.
                output.Write(data.Array, data.Offset, data.Count);
                output.Close(); // this has to be performed before calling detach to flush everything
                // Returned from inside using; the dispose that follows only runs Close a second
                // time, which has no effect.
                return sos.DetachBuffer();
            }
        }
    }
}
