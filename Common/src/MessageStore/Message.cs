using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TrouterLibrary.Interfaces;

namespace Common.MessageStore
{
    /// <summary>
    /// Optional message control fields. Not passed between forwarder instances.
    /// </summary>
    public class MessageControl
    {
        /// <summary>
        /// Message state.
        /// </summary>
        [JsonProperty("s")]
        public MessageState State { get; set; }        

        /// <summary>
        /// Message expiration time.
        /// </summary>
        [JsonProperty("exp")]
        public DateTime ExpirationTime;

        /// <summary>
        /// The message priority
        /// </summary>
        [JsonProperty("prio")]
        public Priority Priority;

        /// <summary>
        /// Message concluded (delivered/undeliverable/expired) timestamp.
        /// </summary>
        [JsonIgnore]
        public DateTime? ConcludedTime { get; set; }

        /// <summary>
        /// Flow tag. Operator uses flow tag to logically separate authority to update queue statuses.
        /// </summary>
        [JsonProperty("tag")]
        public string FlowTag { get; set; } = QueueConfiguration.DefaultQueueFlowTag;

        /// <summary>
        /// Message sequence number.
        /// </summary>
        [JsonProperty("seq")]
        public double SequenceNumber;

        /// <summary>
        /// The unique ID of the message
        /// </summary>
        [JsonProperty("id")]
        public int Id;


        /// <summary>
        /// These defaults apply whenever JSON leaves out "s", "prio" or "tag".
        /// </summary>
        public MessageControl()
        {
            Priority = Priority.Normal;
            State = MessageState.Pending;
            FlowTag = QueueConfiguration.DefaultQueueFlowTag;
        }
    }

    /// <summary>
    /// Forwarder internal message control fields.
    /// </summary>
    public class MessageContext
    {
        /// <summary>
        /// Deployment name.
        /// </summary>
        [JsonProperty("dn")]
        public string? DeploymentName { get; set; }

        /// <summary>Client CNAME (queue key)</summary>
        [JsonProperty("cn")]
        public string? ClientCName { get; set; }

        /// <summary>
        /// Time when Forwarder received the message from client.
        /// </summary>
        [JsonProperty("rt")]
        public DateTime ReceivedTime { get; set; }
        
        /// <summary>
        /// Short URL (queue key) for message delivery(returned to original caller in delivery confirmation message).
        /// </summary>
        [JsonProperty("su")]
        public string? ShortUrl { get; set; }
        
        /// <summary>
        /// Key/value pairs for arbitrary correlation IDs.
        /// </summary>
        [JsonProperty("cids")]
        public Dictionary<string, string>? CorrelationIDs { get; set; }
    }

    /// <summary>
    /// Queued message is composed from control fields and message payload, which is subject to async serialization and deserialization.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Control and Context are serialized separately from Payload: metadata as JSON, the
        /// payload in a binary frame.
        /// </summary>
        public MessageControl Control;
        public MessageContext Context;
        public byte[]? Payload;
    }
}
