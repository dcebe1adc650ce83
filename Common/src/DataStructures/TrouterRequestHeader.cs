/*
 * JSON header for a delivery, using short property names. ToJsonString leaves out default values
 * (null, 0, false), so an all-default header becomes "{}". AppendSequenceNumberToJson adds a "seq"
 * field to such text without reparsing it, and Parse gives null for blank or malformed JSON.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Text;

namespace Common.DataStructures
{
    public class TrouterRequestHeader
    {
        private const string SequenceNumberJsonName = "seq";

        [JsonProperty("id")]
        public string DeliveryId { get; set; }

        [JsonProperty("src")]
        public string SourceAddress { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("mstore")]
        public bool IsMstoreUsed { get; set; }

        [JsonProperty("flow")]
        public string FlowTag { get; set; }

        [JsonProperty(SequenceNumberJsonName)]
        public double SequenceNumber { get; set; }

        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, _settings);
        }

        public static string AppendSequenceNumberToJson(string trouterRequestHeaderJson, double sequenceNumber)
        {
            if (string.IsNullOrWhiteSpace(trouterRequestHeaderJson) || trouterRequestHeaderJson.Equals("{}", StringComparison.Ordinal))
            {
                // Blank or empty-object input has no field to put a comma after, so the whole
                // object is built, e.g. {"seq":3}.
                return $"{{\"{SequenceNumberJsonName}\":{sequenceNumber.ToString(CultureInfo.InvariantCulture)}}}";
            }

            StringBuilder stringBuilder = new StringBuilder(trouterRequestHeaderJson);
            // Inserts before the last character, taken to be the closing brace. For example,
            // {"id":"a"} with 2.5 becomes {"id":"a","seq":2.5}; invariant culture keeps the
            // decimal point a dot.
            stringBuilder.Insert(trouterRequestHeaderJson.Length - 1, $",\"{SequenceNumberJsonName}\":{sequenceNumber.ToString(CultureInfo.InvariantCulture)}");
            return stringBuilder.ToString();
        }

        public static TrouterRequestHeader Parse(string json)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return JsonConvert.DeserializeObject<TrouterRequestHeader>(json);
                }
            }
            catch (JsonReaderException)
            {
                // this is ok. we just give back null.
            }

            return null;
        }
    }
}
