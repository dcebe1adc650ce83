/*
 * Defines small metadata records with short JSON names. DroppedIndicator holds an update time and
 * flow tag, and MessageMetadataKeys holds a sequence number and flow tag.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using TrouterLibrary.Interfaces;

namespace Common.MessageStore
{
    public class DroppedIndicator
    {
        /// <summary>
        /// Both Newtonsoft and System.Text.Json attributes are present, so either serializer writes
        /// "u" and "tag" here.
        /// </summary>
        [JsonProperty("u")]
        [JsonPropertyName("u")]
        public DateTime UpdateTime { get; set; }
        [JsonProperty("tag")]
        [JsonPropertyName("tag")]
        public string? FlowTag { get; set; }
    }
    
    /// <summary>
    /// Message index metadata
    /// </summary>
    public class MessageMetadataKeys
    {
        [JsonProperty("seq")]
        public double SequenceNumber { get; set; }
        [JsonProperty("tag")]
        public string? FlowTag { get; set; }
    }

}
