namespace TrouterLibrary.Trouter.Services
{
    using System;
    using System.Text;
    using System.Web;
    using Common.Json;
    using Common.MessageStore;
    using Common.Pooling;
    using Model;
    using SocketIO.Sockets;
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Defines extension methods to support common socket operations.
    /// </summary>
    public static class SocketExtensions
    {
        /// <summary>
        /// One builder per thread is reused by every method here, so each Get call hands back the
        /// same instance cleared; a string must be taken with ToString before the next Get on that
        /// thread.
        /// </summary>
        private static readonly ThreadLocalStringBuilder _threadLocalStringBuilder =
            new ThreadLocalStringBuilder(initialCapacity: 2048, maxRetainedCapacity: 8192);

        /// <summary>
        /// Asks the server to reconnect only this socket.
        /// </summary>
        /// <param name="socket">A socket.</param>
        public static void SendEventReconnectToSelf(this ISocket socket)
        {
            // The argument is a JSON array holding one object, the shape every event sent from
            // this class uses.
            socket.SendEvent("trouter.reconnect", new EventArguments("[{\"target\":\"self\"}]"));
        }

        /// <summary>
        /// Asks the server to reconnect all sockets.
        /// </summary>
        /// <param name="socket">A socket.</param>
        public static void SendEventReconnectToGlobal(this ISocket socket)
        {
            socket.SendEvent("trouter.reconnect", new EventArguments("[{\"target\":\"global\"}]"));
        }

        /// <summary>
        /// Asks the server to reconnect all sockets connected to a specific host.
        /// </summary>
        /// <param name="socket">A socket.</param>
        /// <param name="host">A hostname.</param>
        public static void SendEventReconnectToHost(this ISocket socket, string host)
        {
            // The host is JSON-escaped so that quotes or backslashes in it cannot break out of the
            // url string.
            socket.SendEvent(
                "trouter.reconnect",
                new EventArguments($"[{{\"target\":\"host\",\"url\":\"{JsonEncoder.Encode(host)}\"}}]"));
        }

        /// <summary>
        /// Informs clients that messages that are time-sensitive might have been dropped, indicating a hole in the
        /// sequence numbers of those messages. Messages that were dropped belong to the specified flow tag. When
        /// the delivery of these messages is restored, their timestamp will be more recent than the indicated
        /// timestamp. Clients can use this information to identify weak consistency in data that might be rendered
        /// and to re-sync volatile data from other sources. This message is applicable to clients with SCTP support
        /// that are connected with TCP, when the server has to drop time-sensitive UDP messages.
        /// </summary>
        /// <param name="socket">A socket.</param>
        /// <param name="droppedIndicators">The unreliable flows that might have seen messages dropped.</param>
        public static void SendEventMessageLoss(this ISocket socket, DroppedIndicator[] droppedIndicators)
        {
            // The flow tag is written without JSON escaping, so the output stays valid JSON only
            // while tags contain no quote or backslash.
            StringBuilder buffer = _threadLocalStringBuilder.Get(1024);
            buffer.Append("[{\"droppedIndicators\":[");

            // An empty array still sends the event, with an empty droppedIndicators list.
            for (int i = 0; i < droppedIndicators.Length; i++)
            {
                // The "o" round-trip format keeps the full timestamp and its offset, for example
                // 2020-01-02T03:04:05.0000000Z.
                buffer.AppendFormat("{{\"tag\":\"{0}\",\"etag\":\"{1}\"}}", droppedIndicators[i].FlowTag, droppedIndicators[i].UpdateTime.ToString("o"));

                // A comma goes between items only, never after the last one.
                if (i != droppedIndicators.Length - 1)
                {
                    buffer.Append(',');
                }
            }

            buffer.Append("]}]");

            socket.SendEvent(
                "trouter.message_loss",
                new EventArguments(buffer.ToString()));
        }

        /// <summary>
        /// Sends connection details to client.
        /// </summary>
        /// <param name="socket">A socket.</param>
        /// <param name="portSsl">The external, secure port on which trouter runs, typically 443.</param>
        /// <param name="alloc">Connection allocation details.</param>
        /// <param name="connectDuration">The duration of the full connection process.</param>
        /// <param name="endpointID">For the scoped variant of the API, a string uniquely identifying the client within the host,
        /// based on the supplied client IP and the “epid” URI parameter.</param>
        /// <param name="clientCorrelationID">For the scoped variant of the API, a standard formatted uuid supplied by the client,
        /// to enable request logging within the control plane.</param>
        public static void SendEventConnected(
            this ISocket socket,
            int portSsl,
            AuthAllocation alloc,
            TimeSpan connectDuration,
            string endpointID,
            string clientCorrelationID)
        {
            // Data stays null when the allocation or its signature is missing, and the event is
            // then sent with no arguments.
            string data = null;

            if (alloc != null && alloc.Allocation != null && alloc.SignatureData != null)
            {
                SignatureData signatureData = alloc.SignatureData;

                // Every transport other than secure web sockets counts as polling and is given an
                // https URL and a poll URL.
                bool isPolling = socket.TransportType != Interfaces.TransportType.WebsocketHttps;

                string urlScheme = isPolling ? "https" : "wss";
                // Only the host of the allocated Socket.IO URL is kept; the scheme and port are
                // replaced by the values chosen here.
                string urlHost = new Uri(alloc.Allocation.SocketIOUrl).Host;

                // This builder is the thread's shared instance, so the reconnect URL must be
                // copied out with ToString before the payload Get below clears it.
                StringBuilder reconnectUrlBuilder = _threadLocalStringBuilder.Get(1024)
                    .Append(urlScheme).Append("://")
                    .Append(urlHost).Append(':').Append(portSsl).Append('/')
                    .Append(alloc.ApiVersion).Append('/')
                    .Append("c")
                    .Append("?issuer=").Append(HttpUtility.UrlEncode(signatureData.Issuer)).Append('&')
                    .Append("st=").Append(signatureData.SignedStartUnixTimestamp).Append('&')
                    .Append("se=").Append(signatureData.SignedExpiryUnixTimestamp).Append('&')
                    .Append("sr=").Append(HttpUtility.UrlEncode(signatureData.SignedResource)).Append('&')
                    .Append("sig=").Append(HttpUtility.UrlEncode(alloc.Signature));

                // The scae flag is added only when it is set, which keeps the query short for the
                // usual case.
                if (signatureData.SignedContinuousAccessEvaluation)
                {
                    reconnectUrlBuilder.Append("&scae=1");
                }

                // Copying out here is required because the next Get reuses and clears the same
                // builder.
                string reconnectUrl = reconnectUrlBuilder.ToString();

                // Each string field falls back to an empty string so that a null never writes
                // invalid JSON.
                StringBuilder payload = _threadLocalStringBuilder.Get(1024).Append("[{")
                    .Append("\"ccid\":\"").Append(JsonEncoder.Encode(alloc.Allocation.ConnectedClientID ?? "")).Append("\",")
                    .Append("\"healthUrl\":\"").Append(JsonEncoder.Encode(alloc.Allocation.HealthURL ?? "")).Append("\",")
                    .Append("\"id\":\"").Append(JsonEncoder.Encode(alloc.Allocation.ConnectionId ?? "")).Append("\",")
                    .Append("\"reconnectUrl\":\"").Append(JsonEncoder.Encode(reconnectUrl)).Append("\",")
                    .Append("\"curlb\":\"").Append(JsonEncoder.Encode(alloc.Allocation.Client2clientUrl ?? "")).Append("\",")
                    .Append("\"surl\":\"").Append(JsonEncoder.Encode(alloc.Allocation.SecureUrl ?? "")).Append("\",")
                    .Append("\"url\":\"").Append(JsonEncoder.Encode(alloc.Allocation.Url ?? "")).Append("\",")
                    .Append("\"se\":\"").Append(signatureData.SignedExpiryUnixTimestamp).Append("\",")
                    .Append("\"ttl\":").Append(alloc.TTL).Append(',')
                    .Append("\"dur\":\"").Append((long)Math.Ceiling(connectDuration.TotalMilliseconds)).Append('"');

                // Only polling clients get the poll URL and poll interval.
                if (isPolling)
                {
                    payload.Append(',');
                    payload.Append("\"poll\":\"").Append(urlScheme).Append("://")
                        .Append(urlHost).Append(':').Append(portSsl)
                        .Append('/').Append("socket.io/1/xhr-polling/")
                        .Append(socket.SecretId);

                    // Every parameter ends with an ampersand, so connected=true, appended last,
                    // never follows a missing separator.
                    payload.Append("?").Append("st=").Append(signatureData.SignedStartUnixTimestamp).Append('&')
                        .Append("se=").Append(signatureData.SignedExpiryUnixTimestamp).Append('&')
                        .Append("sr=").Append(HttpUtility.UrlEncode(signatureData.SignedResource)).Append('&')
                        .Append("sig=").Append(HttpUtility.UrlEncode(alloc.Signature)).Append('&')
                        .Append("ccid=").Append(JsonEncoder.Encode(alloc.Allocation.ConnectedClientID ?? "")).Append('&')
                        .Append("v=").Append(alloc.ApiVersion).Append('&')
                        .Append("issuer=").Append(HttpUtility.UrlEncode(signatureData.Issuer)).Append('&');

                    // The poll query repeats the scae flag, which keeps it consistent with the
                    // reconnect URL.
                    if (signatureData.SignedContinuousAccessEvaluation)
                    {
                        payload.Append("scae=1&");
                    }

                    // The epid and cor_id parameters are added only when the caller supplied them.
                    if (endpointID != null)
                    {
                        payload.Append("epid=").Append(HttpUtility.UrlEncode(endpointID)).Append('&');
                    }

                    if (clientCorrelationID != null)
                    {
                        payload.Append("cor_id=").Append(HttpUtility.UrlEncode(clientCorrelationID)).Append('&');
                    }

                    payload.Append("connected=true");

                    // This quote closes the poll string value opened above.
                    payload.Append('"');

                    // The interval is sent in whole seconds, with fractions cut off; 90.9 seconds
                    // becomes 90.
                    payload.Append(',').Append("\"pollInterval\":")
                        .Append((int)socket.LongPollDuration.TotalSeconds);
                }

                payload.Append("}]");

                data = payload.ToString();
            }

            socket.SendEvent("trouter.connected", data == null ? null : new EventArguments(data));
        }

        /// <summary>
        /// Sends connection details to a client that doesn't support the full format.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="ttl">The time-to-live of the off-loading credential.</param>
        /// <param name="connectDuration">The duration of the full connection process.</param>
        public static void SendEventConnectedShort(this ISocket socket, int ttl, TimeSpan connectDuration)
        {
            // Sockets marked to skip connected messages get no event at all.
            if (socket.SkipConnectedMessages)
            {
                return;
            }

            // The duration is rounded up to whole milliseconds, so 0.2 ms is reported as "1".
            StringBuilder payload = _threadLocalStringBuilder.Get(256).Append("[{")
                .Append("\"ttl\":").Append(ttl).Append(',')
                .Append("\"dur\":\"").Append((long)Math.Ceiling(connectDuration.TotalMilliseconds)).Append('"');

            payload.Append("}]");

            socket.SendEvent("trouter.connected", new EventArguments(payload.ToString()));
        }
    }
}
