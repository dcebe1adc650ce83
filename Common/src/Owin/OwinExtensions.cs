/*
 * Extension helpers shared by the OWIN middleware. Typed accessors keep a client identity and a
 * signature validation result in the request environment. Response helpers set caching and
 * connection headers and write status text or raw bytes; status and text writes go through
 * WriteAsyncByteArray, which may compress the body first. ToDebugString builds a one-line request
 * description plus optional header lines, masking values whose names are in the redaction sets.
 * Those sets are static, shared by all callers, and start empty until SetRedactedHeaders or
 * SetRedactedQueryParameters replaces them.
 */
using Common.Pooling;
using Common.Tracking;
using Common.Util;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;

namespace Common.Owin
{
    public static class OwinExtensions
    {
        private static readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);
        /// <summary>
        /// The setters below replace these sets rather than change them. The initial empty sets use
        /// the default case-sensitive comparer, while the replacements ignore case.
        /// </summary>
        private static ISet<string> _redactedHeaders = new HashSet<string>(); // No fields by default.
        private static ISet<string> _redactedQueryParams = new HashSet<string>(); // No fields by default.

        private const string ClientIdentityKey = @"OwinExtensionsClientIdentityKey";
        private const string SignatureValidationResultKey = @"OwinExtensionsSignatureValidationResultKey";

        /// <summary>
        /// Returns null when nothing was stored under the key, because OwinContext.Get yields the
        /// default value for a missing entry.
        /// </summary>
        public static IClientIdentity GetClientIdentity(this IOwinContext context) => context.Get<IClientIdentity>(ClientIdentityKey);

        public static void SetClientIdentity(this IOwinContext context, IClientIdentity clientIdentity)
        {
            context.Set(ClientIdentityKey, clientIdentity);
        }

        public static ISignatureValidationResult GetSignatureValidationResult(this IOwinContext context) => context.Get<ISignatureValidationResult>(SignatureValidationResultKey);

        public static void SetSignatureValidationResult(this IOwinContext context, ISignatureValidationResult result)
        {
            context.Set(SignatureValidationResultKey, result);
        }

        public static void DoNotCache(this IOwinContext context)
        {
            IOwinRequest request = context.Request;
            IOwinResponse response = context.Response;

            if (request.Protocol == @"HTTP/1.1")
            {
                response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            }
            else if (request.Protocol == @"HTTP/1.0")
            {
                response.Headers["Pragma"] = "no-cache";
            }

            response.Headers["Expires"] = "0";
        }

        public static void SetConnectionCloseHeader(this IOwinResponse response)
        {
            response.Headers["Connection"] = "close";
        }

        /// <param name="logLtsvTitle">Callers pass false to keep the status line out of the logs; nothing is logged here either way.</param>
        public static Task WriteAsyncStatusCode(this IOwinContext context, HttpStatusCode statusCode, bool closeConnection = false, bool logLtsvTitle = false)
        {
            IOwinResponse response = context.Response;
            response.ContentType = "text/plain; charset=UTF-8";
            response.StatusCode = (int)statusCode;
            if (closeConnection)
            {
                SetConnectionCloseHeader(response);
            }

            string statusCodeAsString = statusCode.ToInvariantString();

            StringBuilder status = _tlsb.Get(statusCodeAsString.Length + 16);
            // Splits the status name into words: each character after the first that is not
            // lowercase becomes a space plus its lowercase form. A name such as ServiceUnavailable
            // becomes "Service unavailable", so the body reads "503 Service unavailable".
            for (int i = 0; i < statusCodeAsString.Length; i++)
            {
                if ((i == 0) || (char.IsLower(statusCodeAsString[i])))
                {
                    status.Append(statusCodeAsString[i]);
                }
                else
                {
                    status.Append(' ');
                    status.Append(char.ToLowerInvariant(statusCodeAsString[i]));
                }
            }

            // The interpolation copies the builder's text into a new string before the write
            // starts, so the builder is no longer needed once this call returns, even while the
            // write task is pending.
            return context.WriteAsyncText($"{(int)statusCode} {status}");
        }

        public static Task WriteAsyncServiceUnavailable(this IOwinContext context)
        {
            // Both header helpers run before the status write, since headers go out ahead of the
            // body.
            context.Response.SetConnectionCloseHeader();
            context.DoNotCache();
            return context.WriteAsyncStatusCode(HttpStatusCode.ServiceUnavailable);
        }

        public static Task WriteAsyncByteArray(this IOwinContext context, ArraySegment<byte> result, bool responseCompressionAllowed, CompressionDetails compression = null)
        {
            IOwinRequest request = context.Request;
            IOwinResponse response = context.Response;

            // HEAD requests get headers only: an empty write with no compression and no
            // Content-Length taken from the payload.
            if (request.Method == @"HEAD")
            {
                return response.WriteAsync(string.Empty);
            }

            // Payloads under 64 bytes are never compressed. At or above 64 bytes, compression
            // depends on the encoding taken from the request, and a null encoding sends the bytes
            // as given.
            responseCompressionAllowed &= result.Count >= 64;
            string encoding = responseCompressionAllowed ? CompressionUtils.GetEncodingFromRequest(request) : null;
            IDisposableArraySegment<byte> compressed = null;
            if (encoding != null)
            {
                using (var stream = new SlabOutputStream())
                {
                    compressed = CompressionUtils.CompressIntoDisposableArray(encoding, result, stream);
                    // When a details object is passed, it receives the sizes before and after
                    // compression, for example 1000 and 300 bytes.
                    if (compression != null)
                    {
                        compression.SizeBefore = result.Count;
                        compression.SizeAfter = compressed.Count;
                    }

                    result = compressed.ArraySegment;
                    response.Headers["Content-Encoding"] = encoding;
                }
            }

            // Content-Length is set from the final byte count, which may be the compressed size.
            response.ContentLength = result.Count;
            // The compressed buffer is disposed only after the write task finishes, because the
            // write still reads from it until then.
            return response.WriteAsync(result.Array, result.Offset, result.Count, CancellationToken.None)
                .ContinueWith(t => compressed?.Dispose(), TaskScheduler.Current);
        }

        public static Task WriteAsyncText(this IOwinContext context, string text)
        {
            // Null or empty text produces an empty write and skips the byte path. Any other text
            // is UTF-8 encoded and sent with compression allowed.
            if (string.IsNullOrEmpty(text))
            {
                return context.Response.WriteAsync(string.Empty);
            }

            return context.WriteAsyncByteArray(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), true, null);
        }

        public static Uri GetUri(this IOwinRequest request) => request.Uri;

        public static string ToDebugString(this IOwinRequest request, bool includeHeaders = true)
        {
            string host;
            try
            {
                // Reading Host can throw ObjectDisposedException. The placeholder keeps debug
                // formatting from failing in that case.
                host = request.Host.ToString();
            }
            catch (ObjectDisposedException)
            {
                host = "n\\a";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(request.Method).Append(' ').Append(request.Scheme).Append(@"://").Append(host);
            OwinExtensions.ToDebugStringPath(builder, request.Path.Value);
            OwinExtensions.ToDebugStringQueryParams(builder, request.Query);
            if (includeHeaders)
            {
                OwinExtensions.ToDebugStringHeaders(builder, request.Headers);
            }

            return builder.ToString();
        }

        public static string ToDebugString(this IOwinResponse response)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(response.StatusCode);
            OwinExtensions.ToDebugStringHeaders(builder, response.Headers);
            return builder.ToString();
        }

        private static void ToDebugStringPath(StringBuilder builder, string path)
        {
            // This could include redacted paths for certain endpoints
            if (path == null)
            {
                builder.Append("(null)");
            }
            else
            {
                // For socket.io paths, the segment right after the 13-character prefix
                // /socket.io/1/ is kept, along with up to four characters after the next slash.
                // For example, /socket.io/1/websocket/abcdef logs as
                // /socket.io/1/websocket/abcd...{redacted}. If there is no further slash, or the
                // slash ends the path, the whole path is logged.
                if (!path.StartsWith("/socket.io/1/", StringComparison.Ordinal))
                {
                    builder.Append(path);
                }
                else
                {
                    int nextSlashIndex = path.IndexOf('/', 13);
                    if (nextSlashIndex == -1 || nextSlashIndex == path.Length - 1)
                    {
                        builder.Append(path);
                    }
                    else
                    {
                        builder.Append(path, 0, nextSlashIndex + 1);
                        builder.Append(path, nextSlashIndex + 1, Math.Min(4, path.Length - nextSlashIndex - 1));
                        builder.Append("...{redacted}");
                    }
                }
            }
        }

        private static void ToDebugStringHeaders(StringBuilder builder, IHeaderDictionary headers)
        {
            if (headers == null)
            {
                return;
            }

            // A redacted header appears once with {redacted}, however many values it has. Other
            // headers print one new line per value.
            foreach (KeyValuePair<string, string[]> header in headers)
            {
                if (_redactedHeaders.Contains(header.Key))
                {
                    builder.AppendLine().Append(header.Key).Append(": {redacted}");
                }
                else
                {
                    foreach (string value in header.Value)
                    {
                        builder.AppendLine().Append(header.Key).Append(": ").Append(value);
                    }
                }
            }
        }

        private static void ToDebugStringQueryParams(StringBuilder builder, IReadableStringCollection query)
        {
            if (query == null)
            {
                return;
            }

            // The first parameter printed gets ? and every later one gets &. A key with no values
            // prints nothing and leaves the separator unchanged.
            char separator = '?';
            foreach (KeyValuePair<string, string[]> pair in query)
            {
                if (_redactedQueryParams.Contains(pair.Key))
                {
                    builder.Append(separator).Append(pair.Key).Append(@"={redacted}");
                    separator = '&';
                }
                else
                {
                    foreach (string value in pair.Value)
                    {
                        builder.Append(separator).Append(pair.Key).Append('=').Append(value);
                        separator = '&';
                    }
                }
            }
        }

        /// <summary>
        /// Specifies which body-less header fields should not be logged.
        /// </summary>
        /// <param name="fieldNames">Collection of field names.</param>
        public static void SetRedactedHeaders(ICollection<string> fieldNames)
        {
            Throws.IfNull(fieldNames, nameof(fieldNames));
            // A new set is built and swapped in with one assignment, so later changes to
            // fieldNames have no effect, and lookups ignore case.
            _redactedHeaders = new HashSet<string>(fieldNames, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Specifies which query parameters should always be suppressed when logging.
        /// </summary>
        /// <param name="queryParameters">A collection of query parameters to always suppress.</param>
        public static void SetRedactedQueryParameters(ICollection<string> queryParameters)
        {
            Throws.IfNull(queryParameters, nameof(queryParameters));
            // As with headers, the whole set is replaced and names are matched case-insensitively.
            _redactedQueryParams = new HashSet<string>(queryParameters, StringComparer.OrdinalIgnoreCase);
        }

        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        public static string GetTrouterClientHeader(this IOwinRequest request)
        {
            // The lookup order is the tc header, the trouter-client header, then the tc and
            // trouter-client query values. The first non-null value wins, and a null request
            // returns null.
            return request?.Headers["tc"] ?? request?.Headers["trouter-client"] ?? request?.Query["tc"] ?? request?.Query["trouter-client"];
        }
    }
}
