/*
 * Describes a request forwarded to a connected client: method, URL, case-insensitive headers,
 * body, request id and client version. ToJsonString flattens it into one JSON object with id,
 * method, url, headers and body. ClientVersion is carried but not written into that JSON.
 * GetTimeout turns the optional Trouter-Timeout header into a bounded wait.
 */
using Common.Json;
using Common.Model;
using Common.Pooling;
using Common.Util;
using System;
using System.Collections.Generic;

namespace TrouterLibrary.Trouter.Model
{
    public class UpstreamRequest
    {
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Method { get; set; }
        public string Body { get; set; }
        public string Url { get; set; }
        public ForwarderRequestId RequestID { get; set; }
        public string ClientVersion { get; set; }

        public string ToJsonString()
        {
            // This first pass only sizes the builder: body length plus the key and value lengths
            // of each header that will be written, with 256 spare for the fixed fields.
            var length = this.Body?.Length ?? 0;
            foreach (var k in this.Headers.Keys)
            {
                if (this.Headers.TryGetValue(k, out var v))
                {
                    if (false == string.IsNullOrEmpty(k) && null != v)
                    {
                        length += k.Length;
                        length += v.Length;
                    }
                }
            }

            var sb = _tlsb.Get(length + 256);
            sb.Append('{');
            // The id is written unquoted, using its string form.
            sb.Append("\"id\":").Append(this.RequestID).Append(',');
            sb.Append("\"method\":\"").Append(JsonEncoder.Encode(this.Method ?? "")).Append("\",");
            sb.Append("\"url\":\"").Append(JsonEncoder.Encode(this.Url ?? "")).Append("\",");
            sb.Append("\"headers\":{");
            bool firstHeader = true;
            foreach (var k in this.Headers.Keys)
            {
                if (this.Headers.TryGetValue(k, out var v))
                {
                    // Headers with an empty key or a null value are left out, matching the sizing
                    // pass, and a null Method, Url or Body is written as an empty string. For
                    // example, GET /a with header x:1, no body and an id rendering as 5 gives
                    // {"id":5,"method":"GET","url":"/a","headers":{"x":"1"},"body":""}.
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

        public TimeSpan GetTimeout(TimeSpan defaultRequestTimeout, TimeSpan maxRequestTimeout)
        {
            TimeSpan timeout;

            // Trouter-Timeout values under 1000 are read as seconds and all others as
            // milliseconds, so "30" gives 30 s and "5000" gives 5 s. A missing or non-numeric
            // header falls back to defaultRequestTimeout.
            if (this.Headers.TryGetValue("Trouter-Timeout", out var v))
            {
                if (long.TryParse(v, out var ms))
                {
                    if (ms < 1000)
                    {
                        ms *= 1000;
                    }
                    timeout = TimeSpan.FromMilliseconds(ms);
                }
                else
                {
                    timeout = defaultRequestTimeout;
                }
            }
            else
            {
                timeout = defaultRequestTimeout;
            }

            // The timeout is capped two seconds below maxRequestTimeout and then raised to at
            // least one second. With a max of 60 s, a header of "90" gives 58 s and "-5" gives 1
            // s. Because the floor is applied last, a max under three seconds still yields one
            // second.
            timeout = TrouterDateTimeUtil.Min(timeout, maxRequestTimeout.Subtract(TimeSpan.FromSeconds(2)));
            timeout = TrouterDateTimeUtil.Max(timeout, TimeSpan.FromSeconds(1));

            return timeout;
        }

        private static readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);
    }
}
