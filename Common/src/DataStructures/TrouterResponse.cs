/*
 * Response counterpart of TrouterRequest: status code, case-insensitive headers, body and
 * metadata, tagged with request id and delivery id. It is written as a versioned gzip binary form
 * in a fixed field order and read back with TrouterRequest's size limits. IsFromClient and
 * GeneratedBy read and write the Client and Trouter-Responder headers, so those values travel with
 * the serialized headers.
 */
using Common.Pooling;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Common.Util;
using Common.WebSocketTunnel;
using System.Linq;

namespace Common.DataStructures
{
    public class TrouterResponse
    {
        private const short _currentVersion = 1;

        /// <summary>
        /// The Headers setter refills this same instance, so its case-insensitive comparer survives
        /// assignment; only ShallowCopyFrom replaces it.
        /// </summary>
        private Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int StatusCode;
        public byte[] ResponseBody;

        public int ResponseSizeBytes => ResponseBody?.Length ?? 0;

        public Dictionary<string, string> Headers
        {
            get => _headers;
            set 
            { 
                _headers.Clear();
                // Assigning null just empties the headers. Other entries are added one by one, so
                // source names equal apart from case make Add throw.
                value?.ForEach((k, v) => _headers.Add(k, v));
            }
        }

        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public int RequestId { get; set; }
        
        public string DeliveryId { get; set; }

        public bool IsFromClient
        {
            get
            {
                // The value is lowered before comparing, so "True" and "TRUE" both count; a
                // missing header means false.
                return Headers.TryGetValue("Client", out string client) && client.ToLowerInvariant() == "true";
            }
            set
            {
                // bool.ToString gives "True" or "False", lowered here to match the getter's check.
                Headers["Client"] = value.ToString().ToLowerInvariant();
            }
        }

        public string GeneratedBy
        {
            get
            {
                if (!Headers.TryGetValue("Trouter-Responder", out string generatedBy))
                {
                    return null;
                }
                return generatedBy;
            }
            set
            {
                Headers["Trouter-Responder"] = value;
            }
        }

        public byte[] Serialize()
        {
            using (SlabOutputStream s = new SlabOutputStream(default(CancellationToken)))
            {
                Serialize(s);
                using (var buffer = s.DetachBuffer())
                {
                    return buffer.ArraySegment.ToArray();
                }
            }
        }

        public void Serialize(Stream s)
        {
            using (var gz = new GZipStream(s, CompressionMode.Compress, true))
            {
                gz.WriteShort(_currentVersion);
                gz.WriteInt(RequestId);
                gz.WriteString(DeliveryId);
                gz.WriteShort((short)StatusCode);
                gz.WriteShort((short)Headers.Count);
                foreach (var kvp in Headers)
                {
                    gz.WriteString(kvp.Key);
                    gz.WriteString(kvp.Value);
                }

                // The body sits between headers and metadata, the same position Deserialize reads
                // it from.
                gz.WriteByteArray(ResponseBody);
                gz.WriteShort((short)Metadata.Count);
                foreach (var kvp in Metadata)
                {
                    gz.WriteString(kvp.Key);
                    gz.WriteString(kvp.Value);
                }
            }
        }

        public static TrouterResponse Deserialize(Stream s)
        {
            TrouterResponse response = new TrouterResponse();

            // Opened without leaveOpen, so disposing it also closes s.
            using (var gz = new GZipStream(s, CompressionMode.Decompress))
            {
                var version = gz.ReadShort();
                if (version != _currentVersion)
                {
                    // Old protocol version - the request is too old and has no delivery ID.  Just drop it.
                    throw new InvalidDataException($"Unknown {nameof(TrouterResponse)} version {version}, expected {_currentVersion}");
                }

                response.RequestId = gz.ReadInt();
                response.DeliveryId = gz.ReadString(TrouterRequest._MaxIdLength);
                response.StatusCode = gz.ReadShort();
                var headerCount = gz.ReadShort();
                for (int i = 0; i < headerCount; ++i)
                {
                    var name = gz.ReadString(TrouterRequest._MaxHeaderNameLength);
                    var value = gz.ReadString(TrouterRequest._MaxHeaderValueLength);
                    response.Headers.Add(name, value);
                }

                var responseBody = gz.ReadByteArray(TrouterRequest._MaxBodyLength);
                // An empty body becomes null, so ResponseSizeBytes reports 0.
                response.ResponseBody = responseBody.Length == 0 ? null : responseBody;

                var metadataCount = gz.ReadShort();
                for (int i = 0; i < metadataCount; ++i)
                {
                    var name = gz.ReadString(TrouterRequest._MaxHeaderNameLength);
                    var value = gz.ReadString(TrouterRequest._MaxHeaderValueLength);
                    response.Metadata.Add(name, value);
                }
            }

            return response;
        }

        public void ShallowCopyFrom(TrouterResponse response)
        {
            StatusCode = response.StatusCode;
            ResponseBody = response.ResponseBody;
            // The field is assigned directly, bypassing the copying Headers setter. Both responses
            // therefore share one header dictionary, plus Metadata and the body, and changes
            // through either are seen by both.
            _headers = response._headers;
            RequestId = response.RequestId;
            DeliveryId = response.DeliveryId;
            Metadata = response.Metadata;
        }

        public string LogPrefix()
        {
            return "deliveryId=" + DeliveryId + "; ";
        }
    }
}
