/*
 * Stores a message's control and context fields as one UTF-8 JSON document written with
 * Newtonsoft, nesting them under "c" and "x". Deserialize reads the same shape back into a tuple,
 * so the two methods must keep matching property names.
 */
using Newtonsoft.Json;
using System.Text;
using Newtonsoft.Json.Converters;
using TrouterLibrary.Interfaces;

namespace Common.MessageStore
{
    public class MetadataSerialization : IMetadataSerialization
    {
        private sealed class Metadata
        {
            [JsonProperty("c")]
            public MessageControl Control { get; set; }

            [JsonProperty("x")]
            public MessageContext Context { get; set; }
        }

        #region IMetadataSerializer
        public byte[] Serialize(MessageControl control, MessageContext context)
        {
            var metadata = new Metadata
            {
                Context = context,
                Control = control,
            };

            // ConcludedTime is marked JsonIgnore in MessageControl, so it does not survive this
            // round trip and comes back null.
            string serialized = JsonConvert.SerializeObject(metadata);
            return Encoding.UTF8.GetBytes(serialized);
        }

        public (MessageControl control, MessageContext context) Deserialize(byte[] data)
        {
            var metadata = JsonConvert.DeserializeObject<Metadata>(Encoding.UTF8.GetString(data));
            return (metadata.Control, metadata.Context);
        }

        #endregion
    }
}
