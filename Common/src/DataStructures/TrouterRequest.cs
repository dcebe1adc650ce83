/*
 * Holds an HTTP-style request (ids, path, method, headers, body, metadata) and turns it into, and
 * back from, a gzip-compressed binary form. Serialize writes a version short, the caller's request
 * id and then the fields in a fixed order. Deserialize reads them in the same order, rejects any
 * other version, and caps each string and the body with the _Max constants. Fields are read purely
 * by position, so the write and read sequences must change together.
 */
using Common.Pooling;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Common.WebSocketTunnel;
using Newtonsoft.Json;

namespace Common.DataStructures
{
    public class TrouterRequest
    {
        /// <summary>
        /// Read limits used here and by TrouterResponse.Deserialize: URL and header values up to
        /// 16384, the body up to 1048576 (1 MiB).
        /// </summary>
        public const int _MaxIdLength = 64;
        public const int _MaxUrlLength = 1024 * 16;
        public const int _MaxHeaderNameLength = 64;
        public const int _MaxHeaderValueLength = 1024 * 16;
        public const int _MaxBodyLength = 1024 * 1024 * 1;
        private const short _currentVersion = 1;

        public string DeliveryID { get; set; }

        public string ConnectionId { get; set; }

        public string PathAndQuery { get; set; }

        public string ShortUrl
        {
            get
            {
                if (string.IsNullOrEmpty(PathAndQuery) || string.IsNullOrEmpty(ConnectionId))
                {
                    return null;
                }

                // Takes what follows the first ordinal match of ConnectionId. For example,
                // "/v4/c1/x?y=1" with ConnectionId "c1" gives "/x?y=1".
                var indexOfConnection = PathAndQuery.IndexOf(ConnectionId, StringComparison.Ordinal);
                if (indexOfConnection < 0)
                {
                    return null;
                }

                return PathAndQuery.Substring(indexOfConnection + ConnectionId.Length);
            }
        }

        public string HttpMethod { get; set; }

        public byte[] RequestBody { get; set; }

        /// <summary>
        /// Names match case-insensitively, so two incoming names differing only in case make
        /// Deserialize's Add throw.
        /// </summary>
        public Dictionary<string, string> RequestHeaders { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unlike the headers, metadata keys are case-sensitive.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        // Used for logging.
        public string RequestBodyAsString => RequestBody != null ? Encoding.UTF8.GetString(RequestBody, 0, RequestBody.Length) : string.Empty;
        /// <summary>
        /// A null body counts as 0 bytes, and Deserialize stores an empty body as null, so the two
        /// look alike here.
        /// </summary>
        public int RequestSizeBytes => RequestBody?.Length ?? 0;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Format is:
        /// version:1 id:4 src:*.64 conn:*.64 url:*.16384 method:*.64 headersCount:*.2 [name:*.64 value:*.16384 ...]* bodyLength:4 body
        /// Headers are stored in alphabetical order
        /// </summary>
        /// <param name="requestId"></param>
        /// <returns></returns>
        public byte[] Serialize(int requestId)
        {
            // The gzip stream is disposed inside the inner Serialize, so its trailer is already in
            // the slab when DetachBuffer's bytes are copied into the returned array.
            using (SlabOutputStream s = new SlabOutputStream(default(CancellationToken)))
            {
                Serialize(requestId, s);
                using (var buffer = s.DetachBuffer())
                {
                    return buffer.ArraySegment.ToArray();
                }
            }
        }

        public void Serialize(int requestId, SlabOutputStream s)
        {
            // leaveOpen is true, so disposing the gzip stream finishes the compressed data without
            // closing the caller's stream.
            using (var gz = new GZipStream(s, CompressionMode.Compress, true))
            {
                gz.WriteShort(_currentVersion);

                gz.WriteInt(requestId);
                gz.WriteString(DeliveryID);
                gz.WriteString(ConnectionId);
                gz.WriteString(PathAndQuery);
                gz.WriteString(HttpMethod);
                // The counts are shorts; the reader loops over exactly that many name/value pairs.
                gz.WriteShort((short)RequestHeaders.Count);
                foreach (var kvp in RequestHeaders)
                {
                    gz.WriteString(kvp.Key);
                    gz.WriteString(kvp.Value);
                }
                gz.WriteByteArray(RequestBody);
                gz.WriteShort((short)Metadata.Count);
                foreach (var kvp in Metadata)
                {
                    gz.WriteString(kvp.Key);
                    gz.WriteString(kvp.Value);
                }
            }
        }

        public static (int requestId, TrouterRequest request) Deserialize(byte[] message)
        {
            using (var s = new MemoryStream(message))
            {
                return Deserialize(s);
            }
        }

        public static (int requestId, TrouterRequest request) Deserialize(Stream s)
        {
            // TrouterRequest doesn't actually know the request ID.  It's held one layer up at the request handler that
            // keeps track of requests and responses together.  The only reason it's here is because it's serialized as
            // the outermost bytes in that protocol.
            int requestId;

            var request = new TrouterRequest();
            // Opened without leaveOpen, so disposing it also closes s.
            using (var gz = new GZipStream(s, CompressionMode.Decompress))
            {
                var version = gz.ReadShort();
                if (version != _currentVersion)
                {
                    // Old protocol version - the request is too old and has no delivery ID.  Just drop it.
                    throw new InvalidDataException($"Unknown {nameof(TrouterRequest)} version {version}, expected {_currentVersion}");
                }

                requestId = gz.ReadInt();
                request.DeliveryID = gz.ReadString(_MaxIdLength);
                request.ConnectionId = gz.ReadString(_MaxIdLength);
                request.PathAndQuery = gz.ReadString(_MaxUrlLength);
                // The method name is bounded by the 64-character header-name limit.
                request.HttpMethod = gz.ReadString(_MaxHeaderNameLength);
                var requestHeaderCount = gz.ReadShort();

                for (int i = 0; i < requestHeaderCount; ++i)
                {
                    var name = gz.ReadString(_MaxHeaderNameLength);
                    var value = gz.ReadString(_MaxHeaderValueLength);
                    request.RequestHeaders.Add(name, value);
                }

                var requestBody = gz.ReadByteArray(_MaxBodyLength);
                request.RequestBody = requestBody.Length == 0 ? null : requestBody;

                var metadataCount = gz.ReadShort();
                for (int i = 0; i < metadataCount; ++i)
                {
                    var name = gz.ReadString(_MaxHeaderNameLength);
                    var value = gz.ReadString(_MaxHeaderValueLength);
                    request.Metadata.Add(name, value);
                }
            }

            return (requestId, request);
        }

        public TrouterRequest MakeShallowCopy()
        {
            return new TrouterRequest
            {
                DeliveryID = DeliveryID,
                ConnectionId = ConnectionId,
                PathAndQuery = PathAndQuery,
                HttpMethod = HttpMethod,
                RequestBody = RequestBody,
                RequestHeaders = RequestHeaders,
                Metadata = Metadata
            };
        }

        public void ReplaceHeaders(Dictionary<string, string> headers)
        {
            // Copies the entries into a new case-insensitive dictionary, so later changes to
            // headers don't reach this request; names that differ only in case make this
            // constructor throw.
            RequestHeaders = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        }
    }
}
