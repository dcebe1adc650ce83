/*
 * Models the description a client sends as compact JSON with short keys (ua, nw, hr, cd, v, cv,
 * cr, vid). FromJsonString reads that JSON and derives Platform from the Version prefix.
 * ToJsonString writes the object back, adding Platform under pt and skipping blank strings and a
 * non-positive duration. PopulateLogProperties copies four of the fields into a log collector.
 */
using Common.Json;
using Common.Pooling;
using Microsoft.R9.Extensions.Logging;
using System;
using Common.Model;

namespace TrouterLibrary.Trouter.Model
{
    public class TrouterClientHeader
    {
        public string UserApplication;
        public string Network;
        public string Handler;
        public long ClientDuration;
        public string Version;
        public string ClientVersion;
        public string Carrier;
        public string ClientVersionId;
        public string Platform;

        /// <summary>
        /// Returns null when parsing yields nothing or when reading any key throws, so callers
        /// treat null as an unusable header and never have to catch exceptions.
        /// </summary>
        public static TrouterClientHeader FromJsonString(string json)
        {
            var o = JsonParser.Parse(json, 1);
            if (null == o)
            {
                return null;
            }
            try
            {
                var tc = new TrouterClientHeader
                {
                    UserApplication = o.Get<string>("ua"),
                    Network = o.Get<string>("nw"),
                    Handler = o.Get<string>("hr"),
                    ClientDuration = o.Get<long>("cd"),
                    Version = o.Get<string>("v"),
                    ClientVersion = o.Get<string>("cv"),
                    Carrier = o.Get<string>("cr"),
                    ClientVersionId = o.Get<string>("vid"),
                };

                // Platform is the part of Version before the first slash and is set only when a
                // slash exists. For example, "web/1.0" gives Platform "web", while "1.0" leaves
                // Platform null. The pt key is never read, because Platform is always rebuilt from
                // v.
                if (!string.IsNullOrWhiteSpace(tc.Version))
                {
                    var platformParts = tc.Version.Split('/');
                    if (platformParts[0] != tc.Version)
                    {
                        tc.Platform = platformParts[0];
                    }
                }

                return tc;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string ToJsonString()
        {
            var sb = _tlsb.Get(256);
            sb.Append('{');
            if (false == string.IsNullOrWhiteSpace(this.UserApplication))
            {
                sb.Append("\"ua\":\"").Append(JsonEncoder.Encode(this.UserApplication)).Append("\",");
            }
            if (false == string.IsNullOrWhiteSpace(this.Network))
            {
                sb.Append("\"nw\":\"").Append(JsonEncoder.Encode(this.Network)).Append("\",");
            }
            if (false == string.IsNullOrWhiteSpace(this.Handler))
            {
                sb.Append("\"hr\":\"").Append(JsonEncoder.Encode(this.Handler)).Append("\",");
            }
            if (this.ClientDuration > 0)
            {
                sb.Append("\"cd\":").Append(this.ClientDuration).Append(',');
            }
            if (false == string.IsNullOrWhiteSpace(this.Version))
            {
                sb.Append("\"v\":\"").Append(JsonEncoder.Encode(this.Version)).Append("\",");
            }
            if (false == string.IsNullOrWhiteSpace(this.ClientVersion))
            {
                sb.Append("\"cv\":\"").Append(JsonEncoder.Encode(this.ClientVersion)).Append("\",");
            }
            if (false == string.IsNullOrWhiteSpace(this.Carrier))
            {
                sb.Append("\"cr\":\"").Append(JsonEncoder.Encode(this.Carrier)).Append("\",");
            }
            if (false == string.IsNullOrWhiteSpace(this.ClientVersionId))
            {
                sb.Append("\"vid\":\"").Append(JsonEncoder.Encode(this.ClientVersionId)).Append("\",");
            }
            if (false == string.IsNullOrWhiteSpace(this.Platform))
            {
                sb.Append("\"pt\":\"").Append(JsonEncoder.Encode(this.Platform)).Append("\",");
            }
            // Each written field ends with a comma, and the last one is dropped here. When no
            // field was written, the last character is the opening brace, so the output is {}.
            if (sb[sb.Length - 1] == ',')
            {
                sb.Length--;
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// A null header adds no properties. Otherwise the four values are added as they are,
        /// including null ones.
        /// </summary>
        public static void PopulateLogProperties(ILogPropertyCollector props, TrouterClientHeader clientHeader)
        {
            if (clientHeader != null)
            {
                props.Add("UserApplication", clientHeader.UserApplication);
                props.Add("Version", clientHeader.Version);
                props.Add("ClientVersion", clientHeader.ClientVersion);
                props.Add("Platform", clientHeader.Platform);
            }
        }

        private static readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);
    }
}
