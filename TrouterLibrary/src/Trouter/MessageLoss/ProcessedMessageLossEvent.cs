/*
 * Parses message-loss event arguments, given as a JSON array, into DroppedIndicator entries. The
 * arguments must hold exactly one event with a non-empty droppedIndicators array. Each row's tag
 * becomes FlowTag and its etag timestamp becomes a UTC UpdateTime. Empty input, malformed JSON or
 * any bad row returns false.
 */
namespace TrouterLibrary.Trouter.MessageLoss
{
    using System;
    using Common.MessageStore;
    using Newtonsoft.Json;

    /// <summary>
    /// Event args arriving from message store through web pub sub.
    /// Info that is relevant to the client
    /// </summary>
    public class ProcessedMessageLossEvent
    {
        internal const string EVENT_NAME = "trouter.processed_message_loss";

        /// <summary>
        /// Indicates flows that are dropped due to overflow.
        /// </summary>
        [JsonProperty("droppedIndicators")]
        private ProcessedDroppedIndicator[] _droppedIndicators;

        public static bool TryParseFromEventArgsJson(
            string eventArgsJson,
            out DroppedIndicator[] result)
        {
            // Set first so that returns before the loop yield an empty array, never null.
            result = Array.Empty<DroppedIndicator>();
            if (string.IsNullOrEmpty(eventArgsJson))
            {
                return false;
            }

            try
            {
                // Malformed JSON raises JsonException, which is caught below so the method returns
                // false.
                var parsedEvts = JsonConvert.DeserializeObject<System.Collections.Generic.List<ProcessedMessageLossEvent>>(eventArgsJson);
                if (parsedEvts.Count != 1 ||
                    parsedEvts[0]._droppedIndicators == null ||
                    parsedEvts[0]._droppedIndicators.Length == 0)
                {
                    return false;
                }

                // After this point, a false return from a bad row leaves result holding the rows
                // converted so far, so check the return value.
                result = new DroppedIndicator[parsedEvts[0]._droppedIndicators.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    var row = parsedEvts[0]._droppedIndicators[i];
                    // DateTime.TryParse uses the current culture; a timestamp without a zone is
                    // read as local time before ToUniversalTime converts it.
                    if (row.Tag == null ||
                        row.ETag == null ||
                        !DateTime.TryParse(row.ETag, out var eTag))
                    {
                        return false;
                    }

                    result[i] = new DroppedIndicator
                    {
                        FlowTag = row.Tag,
                        UpdateTime = eTag.ToUniversalTime()
                    };
                }

                return true;
            }
            catch (JsonException)
            {
            }

            return false;
        }

        private sealed class ProcessedDroppedIndicator
        {
            [JsonProperty("tag")]
            public string Tag { get; set; }

            [JsonProperty("etag")]
            public string ETag { get; set; }
        }
    }
}
