/*
 * Represents a client's answer to a forwarded request and moves it between JSON and a header
 * dictionary whose keys compare case-insensitively. FromJsonString builds a response from the
 * client's JSON, and ToJsonString writes id, status, headers and body back out.
 * UpdateResponseWithStatusCode turns the response into a plain-text reply produced by Trouter
 * itself. PrepareToSend checks Status, strips routing and blank headers, and adds headers naming
 * the responder, client application and versions.
 */
using Common.Json;
using Common.Model;
using Common.Pooling;
using Microsoft.R9.Extensions.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Model
{
    public class UpstreamResponse
    {
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null trouterRequestHeader adds nothing, so responses parsed from JSON start with an
        /// empty header set.
        /// </summary>
        public UpstreamResponse(ForwarderRequestId requestID, string trouterRequestHeader)
        {
            this.RequestID = requestID;
            if (trouterRequestHeader != null)
            {
                this.Headers["trouter-request"] = trouterRequestHeader;
            }
        }

        public ForwarderRequestId RequestID { get; set; }
        public int Status { get; set; }
        public string Body { get; set; }
        public ResponseGeneratedBy GeneratedBy { get; set; }
        public string ClientVersion { get; set; }
        public string Application { get; set; }
        public string LibVersion { get; set; }

        public string ToJsonString()
        {
            // This pass only sizes the builder. It adds the body length and, for each header that
            // will be written, its key and value lengths plus 8 for quotes, colon and comma.
            // Another 256 is kept spare for id, status and brackets.
            var length = this.Body?.Length ?? 0;
            foreach (var k in this.Headers.Keys)
            {
                if (this.Headers.TryGetValue(k, out var v))
                {
                    if (false == string.IsNullOrEmpty(k) && null != v)
                    {
                        length += k.Length + v.Length + 8;
                    }
                }
            }

            var sb = _tlsb.Get(length + 256);
            sb.Append('{');
            // Status is written as a bare number. Headers with an empty key or a null value are
            // skipped, and a null Body becomes an empty string.
            sb.Append("\"id\":").Append(this.RequestID).Append(',');
            sb.Append("\"status\":").Append(this.Status).Append(',');
            sb.Append("\"headers\":{");
            bool firstHeader = true;
            foreach (var k in this.Headers.Keys)
            {
                if (this.Headers.TryGetValue(k, out var v))
                {
                    if (false == string.IsNullOrEmpty(k) && null != v)
                    {
                        if (false == firstHeader)
                        {
                            sb.Append(',');
                        }
                        else
                        {
                            firstHeader = false;
                        }
                        sb.Append('"').Append(JsonEncoder.Encode(k)).Append("\":\"").Append(JsonEncoder.Encode(v)).Append('"');
                    }
                }
            }
            sb.Append("},");
            sb.Append("\"body\":\"").Append(JsonEncoder.Encode(this.Body ?? "")).Append('"');
            sb.Append('}');
            return sb.ToString();
        }

        public static UpstreamResponse FromJsonString(string json)
        {
            var o = JsonParser.Parse(json, 8);
            if (null == o)
            {
                return null;
            }
            var result = new UpstreamResponse(new ForwarderRequestId(o.Get<int>("id")), null);
            // Status is read as a string. A non-numeric, non-empty value such as "abc" makes the
            // whole result null, while a missing or empty status defaults to 200.
            var _status = o.Get<string>("status");
            if (false == int.TryParse(_status, out var status))
            {
                if (false == string.IsNullOrEmpty(_status))
                {
                    return null;
                }

                status = 200;
            }
            result.Status = status;
            result.Body = o.Get<string>("body");
            var headers = o.Get<JsonObject>("headers");
            if (null != headers)
            {
                // Keys that differ only in case merge into one entry, because Headers ignores
                // case, and their values are joined with a comma: X-A:1 and x-a:2 give X-A "1,2".
                // Null values are skipped, and all others are stored through ToString.
                foreach (var k in headers.Keys)
                {
                    var v = headers.Get<object>(k);
                    if (null != v)
                    {
                        if (false == result.Headers.TryGetValue(k, out var exVal))
                        {
                            result.Headers.Add(k, v.ToString());
                        }
                        else
                        {
                            result.Headers[k] = String.Join(",", exVal, v.ToString());
                        }
                    }
                }
            }
            return result;
        }

        public UpstreamResponse UpdateResponseWithStatusCode(HttpStatusCode statusCode, string body, ResponseGeneratedBy generatedBy)
        {
            // Overwrites status, body and responder, forces a plain-text Content-Type and keeps
            // every other header. It returns this, so the call can be chained.
            this.GeneratedBy = generatedBy;
            this.Status = (int)statusCode;
            this.Body = body;
            this.Headers["Content-Type"] = "text/plain; charset=UTF-8";
            return this;
        }

        public void PrepareToSend()
        {
            // Only statuses 101 through 999 pass. A status of 0 (never set) or 100 throws
            // ArgumentOutOfRangeException.
            if (this.Status <= 100 || this.Status >= 1000)
            {
                Throws.ArgumentOutOfRangeException(nameof(this.Status), this.Status, $"Invalid status code {this.Status}");
            }

            // The tr, trouter-client and tc headers are removed in any letter case, because the
            // dictionary ignores case.
            this.Headers.Remove("tr");
            this.Headers.Remove("trouter-client");
            this.Headers.Remove("tc");

            // Keys are copied with ToList before removal, because removing from a Dictionary while
            // enumerating it throws. Blank values are dropped before the responder headers are
            // added, so those added headers are not filtered.
            this.Headers
                .Where(x => string.IsNullOrWhiteSpace(x.Value))
                .Select(x => x.Key)
                .ToList()
                .ForEach(
                    x => this.Headers.Remove(x));

            // Client is "true" only for the four client-side outcomes (disconnect, timeout, error,
            // bad request), and "false" for any other GeneratedBy.
            bool fromClient = (this.GeneratedBy == ResponseGeneratedBy.ClientDisconnect)
                              || (this.GeneratedBy == ResponseGeneratedBy.ClientTimeout)
                              || (this.GeneratedBy == ResponseGeneratedBy.ClientError)
                              || (this.GeneratedBy == ResponseGeneratedBy.ClientBadRequest);

            this.Headers["Trouter-Responder"] = this.GeneratedBy.ToInvariantString();
            this.Headers["Client"] = fromClient.ToString().ToLowerInvariant();

            // These three headers are set only when their values are non-empty, and they overwrite
            // any header of the same name sent by the client.
            if (!string.IsNullOrEmpty(this.ClientVersion))
            {
                this.Headers["Client-Version"] = this.ClientVersion;
            }

            if (!string.IsNullOrEmpty(this.Application))
            {
                this.Headers["X-Trouter-ClientApplication"] = this.Application;
            }

            if (!string.IsNullOrEmpty(this.LibVersion))
            {
                this.Headers["X-Trouter-LibVersion"] = this.LibVersion;
            }
        }

        private static readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);
    }
}
