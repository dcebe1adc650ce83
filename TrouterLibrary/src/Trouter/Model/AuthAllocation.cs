/*
 * Serializes an allocation and its signature into the compact JSON a client receives. It writes
 * the connection ids and URLs at the top level and the signature fields in a nested connectparams
 * object. It builds the text by hand on a per-thread pooled StringBuilder, encoding string values
 * through JsonEncoder. Output is all-or-nothing: unless the allocation, the signature data and the
 * signature are all present, the result is an empty object.
 */
using Common.Json;
using Common.Pooling;

namespace TrouterLibrary.Trouter.Model
{
    public class AuthAllocation
    {
        /// <summary>
        /// Shared by every instance, with one builder per thread, so concurrent calls on different
        /// threads never write into the same builder.
        /// </summary>
        private static readonly ThreadLocalStringBuilder _tlsb = new ThreadLocalStringBuilder(2048, 8192);

        public string ApiVersion { get; set; }

        public Allocation Allocation { get; set; }

        public int TTL { get; set; }

        public SignatureData SignatureData { get; set; }

        public string Signature { get; set; }

        public string ToJsonString()
        {
            // ToString at the end copies the text out, so the pooled builder can serve the next
            // call on this thread.
            System.Text.StringBuilder sb = _tlsb.Get(512);

            sb.Append('{');

            // With any of the three missing, only the outer braces are written and the result is
            // "{}".
            if (Allocation != null && SignatureData != null && !string.IsNullOrEmpty(Signature))
            {
                sb.Append("\"ccid\":\"").Append(JsonEncoder.Encode(Allocation.ConnectedClientID ?? "")).Append("\",");
                sb.Append("\"id\":\"").Append(JsonEncoder.Encode(Allocation.ConnectionId ?? "")).Append("\",");
                sb.Append("\"socketio\":\"").Append(JsonEncoder.Encode(Allocation.SocketIOUrl ?? "")).Append("\",");
                sb.Append("\"surl\":\"").Append(JsonEncoder.Encode(Allocation.SecureUrl ?? "")).Append("\",");
                sb.Append("\"url\":\"").Append(JsonEncoder.Encode(Allocation.Url ?? "")).Append("\",");
                // Numbers skip encoding because digits need none, but they are still quoted: a TTL
                // of 3600 is written as "ttl":"3600".
                sb.Append("\"ttl\":\"").Append(TTL).Append("\",");
                sb.Append("\"healthUrl\":\"").Append(JsonEncoder.Encode(Allocation.HealthURL ?? "")).Append("\",");
                sb.Append("\"curlb\":\"").Append(JsonEncoder.Encode(Allocation.Client2clientUrl ?? "")).Append("\",");
                // The connectparams value is a nested object, opened on the next line and closed
                // after sig.
                sb.Append("\"connectparams\":");

                sb.Append('{');

                sb.Append("\"sr\":\"").Append(JsonEncoder.Encode(SignatureData.SignedResource ?? "")).Append("\",");
                sb.Append("\"issuer\":\"").Append(JsonEncoder.Encode(SignatureData.Issuer ?? "")).Append("\",");
                sb.Append("\"sp\":\"").Append(JsonEncoder.Encode(SignatureData.SignedPermissions ?? "")).Append("\",");
                // se and st carry Unix seconds from SignatureData, quoted like ttl.
                sb.Append("\"se\":\"").Append(SignatureData.SignedExpiryUnixTimestamp).Append("\",");
                sb.Append("\"st\":\"").Append(SignatureData.SignedStartUnixTimestamp).Append("\",");

                // The scae key is written only when the flag is true, so when present its value is
                // always "1"; a false flag leaves the key out.
                if (SignatureData.SignedContinuousAccessEvaluation)
                {
                    sb.Append("\"scae\":\"").Append(SignatureData.SignedContinuousAccessEvaluation ? 1 : 0).Append("\",");
                }

                // sig is written last with no trailing comma, while every earlier field ends in
                // one, so the object stays valid JSON whether or not scae was added.
                sb.Append("\"sig\":\"").Append(JsonEncoder.Encode(Signature)).Append('"');

                sb.Append('}');
            }

            sb.Append('}');

            return sb.ToString();
        }
    }
}
