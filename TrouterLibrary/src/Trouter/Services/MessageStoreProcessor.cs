/*
 * Drains a per-connection queue of stored messages. ProcessAsync repeatedly queries the message
 * store for a batch and forwards each message with Success status to the client through the
 * service. At the same time it records a dropped indicator per flow tag for messages with any
 * other status, then deletes those messages. WaitResponsesAsync consumes the forwarded requests'
 * response tasks, deletes client-answered messages as Delivered and skipped ones as Unconfirmed,
 * and relays responses for requests flagged sync. The other public methods delete a single
 * message, send stored message-loss indicators to a socket, delete those indicators and clear
 * queue observation flags; each returns immediately when the store feature is switched off.
 */
using Common.DataStructures;
using Common.MessageStore;
using Common.Tasks;
using Common.Util;
using Microsoft.Extensions.Logging;
using SocketIO.Sockets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.Services
{
    /// <summary>
    /// Message store processor.
    /// Repeatedly requests for next trouter messages to be sent to clients.
    /// </summary>
    public class MessageStoreProcessor : IMessageStoreProcessor
    {
        /// <summary>
        /// Activity source for enabling distributed tracing on messages delivered to clients through message store.
        /// </summary>
        public static readonly ActivitySource MessageStoreProcessorActivitySource = new ActivitySource(nameof(MessageStoreProcessorActivitySource));

        private readonly ILogger _logger;

        private readonly ITrouterConfiguration _config;

        private readonly IService _service;

        private readonly IMessageStore _messageStore;

        private readonly ITrouterMetrics _metrics;

        /// <summary>
        /// Dependencies are held for the instance lifetime; the logger uses a fixed category name
        /// rather than one derived from the type.
        /// </summary>
        public MessageStoreProcessor(ILoggerFactory loggerFactory, ITrouterConfiguration config, IService service, IMessageStore messageStore, ITrouterMetrics metrics)
        {
            _logger = loggerFactory.CreateLogger("MStoreProcessor");
            _config = config;
            _service = service;
            _messageStore = messageStore;
            _metrics = metrics;
        }

        /// <inheritdoc />
        public async Task<bool> ProcessAsync(string connectionId, int iteration = 0)
        {
            // Because the loop only re-enters while this is true, every break and any exception
            // thrown inside the loop returns true; false comes back when the feature is disabled,
            // or when an iteration sent requests and got no client response.
            bool scheduleNextIteration = true;

            // Don't continue if message store feature isn't enabled
            if (!_config.MStoreEnabled) { return false; }

            _logger.LogDebug("Processing connection {connectionId}", connectionId);
            try
            {
                // keeps track of messages per flow tag from each iteration
                var msgCountPerStatusAndFlowTag = new Dictionary<(Status MsgStatus, string FlowTag), int>(8);
                // Set once any query succeeds, so the aggregate metrics after the loop are sent
                // only when at least one batch came back.
                bool anyMessagesRetrieved = false;

                // Perform iterations while we have a valid query result,
                // i.e. while we have messages to deliver to client.
                // Iteration will stop if there are no messages with valid state
                // or if no response received for any single request.
                bool isSomethingSentToClient, atLeastSingleResponseFromClient;
                // Example: a batch of five Success messages where the client answers two keeps the
                // flag true, so the next page is queried. A batch of only expired messages sends
                // nothing, so the loop also continues after removing them. A batch whose forwarded
                // requests all get service-generated responses ends the loop and returns false.
                do
                {
                    // 1. query redis for next set of messages
                    _logger.LogDebug("Quering mstore for connection {connectionId}", connectionId);
                    (Status mStoreQueryResult, var receivedMessages) = await QueryMessagesAsync(connectionId).ConfigureAwait(false);

                    // Handle fetch status.
                    if (mStoreQueryResult != Status.Success)
                    {
                        // Any non-Success query status, including the ServiceFailure produced when
                        // the query threw, ends the loop here; in that case the message collection
                        // is null and must not be touched.
                        break;
                    }

                    anyMessagesRetrieved = true;

                    // Send metrics on the statues of all the downloaded messages.
                    SendMessageStatusesMetrics(receivedMessages);
                    // Adds this batch to the call-wide totals; SendMessageStatusesMetrics counts
                    // the same batch in its own dictionary, so the figures are reported both per
                    // batch and, after the loop, in aggregate.
                    AggregateCurrentIterationMessageStatusPerFlowTagForMetrics(receivedMessages, msgCountPerStatusAndFlowTag);

                    // 2. Send valid requests to the client
                    _logger.LogDebug("Sending valid requests to client for connection {connectionId}", connectionId);
                    // Forwarding starts here without being awaited; each returned entry carries
                    // the response task that WaitResponsesAsync awaits next.
                    var sentRequests = SendValidRequestsToClient(receivedMessages);

                    // Messages whose payload failed to deserialize are not in sentRequests, so
                    // they do not count as sent.
                    isSomethingSentToClient = sentRequests.Count > 0;

                    // Mark invalid requests as dropped and remove them from the message store while waiting for the client.
                    Task<bool> processInvalidRequestsTask = RemoveNonValidRequestsAsync(connectionId, receivedMessages);

                    // 3. Wait for responses from client. 
                    //    If we get any response from client, we should go to next page.
                    atLeastSingleResponseFromClient = await WaitResponsesAsync(connectionId, sentRequests).ConfigureAwait(false);

                    // Stop if the invalid requests could not be processed.
                    if (!await processInvalidRequestsTask.ConfigureAwait(false))
                    {
                        // Breaking here leaves scheduleNextIteration true from the previous check,
                        // so the caller reschedules; the client responses awaited above have
                        // already been handled.
                        break;
                    }

                    _logger.LogDebug("Iteration finished for connection {connectionId}. Response from client - {responseFromClient}", connectionId, atLeastSingleResponseFromClient);

                    // No next iteration is scheduled when the loop ends because the client did not respond.
                    scheduleNextIteration = atLeastSingleResponseFromClient || !isSomethingSentToClient;
                }
                while (scheduleNextIteration); // We should continue to process the next batch if at least 1 message was either sent/received from the client

                if (anyMessagesRetrieved)
                {
                    // Send metrics for the queried message and the status summary thereof.
                    // Note that this will also take into account the messages whose status
                    // turned from Active to some other status during the course of this iteration.
                    SendAggregateReceivedMessagesMetrics(msgCountPerStatusAndFlowTag, iteration);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so the flag still reaches the caller.
                _logger.LogError($"Error while processing connection {connectionId} - {ex}");
            }

            return scheduleNextIteration;
        }

        /// <inheritdoc />
        public async Task<bool> DeleteRequestAsync(string connectionId, int requestId, string flowTag, double sequenceNumber)
        {
            Status status;

            if (!_config.MStoreEnabled)
            {
                return false;
            }
            // Timing starts after the feature check, so the disabled case sends no metric.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Builds a message holding only control data (id, flow tag, sequence number) to
                // identify the entry; the cause passed is UnknownDeadLetter, unlike the
                // ClientResponseReceived cause used by the private DeleteMessageAsync.
                var control = new MessageControl
                {
                    Id = requestId,
                    FlowTag = flowTag,
                    SequenceNumber = sequenceNumber
                };
                var completedMessage = new Message { Control = control };

                status = await _messageStore.DeleteMessageAsync(
                    connectionId,
                    completedMessage,
                    new OperationContext
                    {
                        OperationTimeQuota = _config.RedisOperationTimeout,
                        Cause = OperationContext.DeletionCause.UnknownDeadLetter
                    }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error while deleting from message store for connection {connectionId}, requestId {requestId} - by flow tag {flowTag} and sequence number {sequenceNumber} - {ex}");
                status = Status.ServiceFailure;
            }
            _metrics.SendMessageStoreDeleteMetric(sw.ElapsedMilliseconds, status.ToInvariantString());
            // Unlike the private DeleteMessageAsync, only Success returns true here; NoContent
            // counts as failure.
            return status == Status.Success;
        }

        /// <inheritdoc />
        public async Task<bool> ProcessDroppedIndicatorsAsync(ISocket s, string connectionId)
        {
            // A disabled feature returns true, so callers treat it as success, unlike the false
            // returned by ProcessAsync and DeleteRequestAsync.
            if (!_config.MStoreEnabled || !_config.MStoreMessageLossEnabled)
            {
                return true;
            }
            Stopwatch sw = Stopwatch.StartNew();
            _logger.LogDebug("Processing dropped indicators for {connectionId}", connectionId);
            Status status = Status.ServiceFailure;
            try
            {
                OperationContext ctx = new OperationContext { OperationTimeQuota = _config.RedisOperationTimeout };
                var (getDroppedIndicatorsStatus, droppedIndicators) = await _messageStore.GetMessageDroppedIndicatorsAsync(connectionId, ctx).ConfigureAwait(false);
                status = getDroppedIndicatorsStatus;
                // Only a successful fetch with at least one indicator sends a message-loss event;
                // the event carries the second element of each indicator tuple.
                if (status == Status.Success && droppedIndicators.Count > 0)
                {
                    _logger.LogInformation($"Successfully got {droppedIndicators.Count} dropped indicators for {connectionId}: {JsonSerializer.Serialize(droppedIndicators)}");
                    s.SendEventMessageLoss(droppedIndicators.Select(m => m.Item2).ToArray());
                }
                else
                {
                    _logger.LogInformation($"No dropped indicators for {connectionId}, fetch status {getDroppedIndicatorsStatus}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "failed to get dropped indicators for " + connectionId);
                status = Status.ServiceFailure;
            }

            _metrics.SendMessageStoreGetDroppedIndicatorsMetric(sw.ElapsedMilliseconds, status.ToInvariantString());
            // Success or NoContent returns true, so a connection with no stored indicators is not
            // treated as a failure.
            return status == Status.Success | status == Status.NoContent;
        }

        /// <inheritdoc />
        public async Task<bool> DeleteDroppedIndicatorsAsync(string connectionId, DroppedIndicator[] droppedIndicators)
        {
            if (!_config.MStoreEnabled || !_config.MStoreMessageLossEnabled)
            {
                return true;
            }
            _logger.LogDebug("Deleting dropped indicators for {connectionId}", connectionId);
            // Deletions run concurrently, one per indicator; DeleteDroppedIndicatorAsync turns
            // store exceptions into ServiceFailure, so each task's status is read after WhenAll.
            var deletionTasks = droppedIndicators.Select(m => DeleteDroppedIndicatorAsync(connectionId, m)).ToArray();
            await Task.WhenAll(deletionTasks).ConfigureAwait(false);
            // Results are checked in input order and the first non-Success returns false; every
            // deletion has already completed by then. An empty array returns true.
            foreach (var deletionTask in deletionTasks)
            {
                var deletionStatus = await deletionTask.ConfigureAwait(false);
                if (deletionStatus != Status.Success)
                {
                    _logger.LogWarning("Some of the dropped indicators for " + connectionId + " have not been deleted");
                    return false;
                }
            }
            _logger.LogDebug("Successfully deleted {droppedIndicators.Length} dropped indicators for {connectionId}", droppedIndicators.Length, connectionId);

            return true;
        }

        /// <inheritdoc />
        public async Task<bool> ClearQueueObservationFlagsAsync(string connectionId)
        {
            if (!_config.MStoreEnabled || !_config.MStoreMessageLossEnabled)
            {
                return true;
            }

            _logger.LogDebug("Clearing queue observation flags for {connectionId}", connectionId);
            var context = new OperationContext { OperationTimeQuota = _config.RedisOperationTimeout };

            try
            {
                // Any status other than Success, including NoContent, returns false, as does an
                // exception after logging; no metric is sent for this operation.
                Status status = await _messageStore.ClearQueueObservationFlagsAsync(connectionId, context).ConfigureAwait(false);

                if (status != Status.Success)
                {
                    _logger.LogWarning("The queue observation flags have not been cleared for " + connectionId);
                    return false;
                }

                _logger.LogDebug("Successfully cleared queue observation flags for {connectionId}", connectionId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception encountered while clearing queue observation flags: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Deletes one indicator and rewrites NoContent to Success, so DeleteDroppedIndicatorsAsync
        /// treats an already-absent indicator as deleted. The per-flow-tag metric reports that
        /// normalized status, timed across the exception path too.
        /// </summary>
        private async Task<Status> DeleteDroppedIndicatorAsync(string connectionId, DroppedIndicator droppedIndicator)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Built before the store call so both the error and success logs can describe the
            // indicator; the update time uses the round-trip "o" format.
            string messageDetails = "connection " + connectionId + " - flow tag " + droppedIndicator.FlowTag + ", update time " + droppedIndicator.UpdateTime.ToString("o");
            Status droppedIndicatorsDeleteResult;
            try
            {
                droppedIndicatorsDeleteResult = await _messageStore.DeleteMessageDroppedIndicatorAsync(
                    connectionId,
                    droppedIndicator,
                    new OperationContext { OperationTimeQuota = _config.RedisOperationTimeout })
                .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error while deleting dropped indicators from message store for {messageDetails} - {ex}");
                droppedIndicatorsDeleteResult = Status.ServiceFailure;
            }

            if (droppedIndicatorsDeleteResult == Status.Success || droppedIndicatorsDeleteResult == Status.NoContent)
            {
                _logger.LogDebug("Successfully processed delete dropped indicator for {messageDetails}, status {droppedIndicatorsDeleteResult}", messageDetails, droppedIndicatorsDeleteResult);
                droppedIndicatorsDeleteResult = Status.Success;
            }
            else
            {
                _logger.LogWarning($"Failed to delete dropped indicator for {messageDetails}, status {droppedIndicatorsDeleteResult}");
            }
            _metrics.SendMessageStoreDeleteDroppedIndicatorMetric(sw.ElapsedMilliseconds, droppedIndicatorsDeleteResult.ToInvariantString(), droppedIndicator.FlowTag);
            return droppedIndicatorsDeleteResult;
        }

        /// <summary>
        /// Writes one dropped indicator per flow tag sequentially, awaiting each before the next,
        /// and returns a map from flow tag to store status. Each tag gets its own timing and
        /// metric, and an empty set returns an empty map.
        /// </summary>
        private async Task<Dictionary<string, Status>> StoreDroppedIndicatorsAsync(HashSet<string> flowTags, string connectionId)
        {
            Dictionary<string, Status> droppedIndicatorsResult = new Dictionary<string, Status>();
            foreach (var flowTag in flowTags)
            {
                Stopwatch sw = Stopwatch.StartNew();
                Status droppedIndicatorsSaveResult;

                try
                {
                    droppedIndicatorsSaveResult = await _messageStore.SetMessageDroppedIndicatorAsync(
                        connectionId,
                        flowTag,
                        new OperationContext { OperationTimeQuota = _config.RedisOperationTimeout })
                    .ConfigureAwait(false);
                    droppedIndicatorsResult[flowTag] = droppedIndicatorsSaveResult;

                    if (droppedIndicatorsSaveResult != Status.Success)
                    {
                        _logger.LogError($"Failed to store message dropped indicator for flow tag {flowTag} and connection {connectionId}, status {droppedIndicatorsSaveResult}");
                    }
                }
                catch (Exception ex)
                {
                    droppedIndicatorsSaveResult = Status.ServiceFailure;
                    _logger.LogError($"Error while storing dropped indicator for flow tag {flowTag} and connection {connectionId} - {ex}");
                }

                // Records a status for every flow tag, including ServiceFailure from the exception
                // path, so the caller can tell exactly which tags were stored.
                droppedIndicatorsResult[flowTag] = droppedIndicatorsSaveResult;
                _metrics.SendMessageStoreStoreDroppedIndicatorMetric(sw.ElapsedMilliseconds, droppedIndicatorsSaveResult.ToInvariantString(), flowTag);
            }
            
            return droppedIndicatorsResult;
        }

        /// <summary>
        /// Maps a store status to the state stamped on deletion: Success becomes Delivered,
        /// MessageExpired becomes Expired, anything else Invalid. Its only caller passes
        /// non-Success entries, so the result there is Expired or Invalid.
        /// </summary>
        private static MessageState GetMessageState((Status MStoreStatus, Message Msg) request)
        {
            return request.MStoreStatus switch
            {
                Status.Success => MessageState.Delivered,
                Status.MessageExpired => MessageState.Expired,
                _ => MessageState.Invalid,
            };
        }

        /// <summary>
        /// A dropped indicator is stored for each distinct flow tag first. Only messages whose tag
        /// indicator was stored are then deleted, so no message is removed without its loss being
        /// recorded. Messages under an unstored tag stay in the store.
        /// </summary>
        private async Task<bool> RemoveNonValidRequestsAsync(
            string connectionId,
            ICollection<(Status MStoreStatus, Message Msg)> receivedMessages)
        {
            _logger.LogDebug("Removing invalid requests for connection {connectionId}", connectionId);

            // Mark invalid requests as dropped before removing them
            HashSet<string> droppedIndicators = CreateDroppedIndicators(receivedMessages);
            Dictionary<string, Status> droppedIndicatorsResult = await StoreDroppedIndicatorsAsync(droppedIndicators, connectionId).ConfigureAwait(false);

            HashSet<string> storedDroppedIndicators =
               (from message in droppedIndicatorsResult
                where message.Value == Status.Success
                select message.Key).ToHashSet();

            // Example: invalid messages under tags A, A and B give two indicators; if B fails to
            // store, this is false and only the two A messages are deleted. The method then
            // returns false even if both deletes succeed.
            bool allDroppedIndicatorsStored = storedDroppedIndicators.Count == droppedIndicators.Count;

            // Send deletion request to message store for all non-valid messages
            List<Task<bool>> tasks = receivedMessages
                .Where(x => x.MStoreStatus != Status.Success && storedDroppedIndicators.Contains(x.Msg.Control.FlowTag))
                .Select(x => DeleteMessageAsync(connectionId, x.Msg, GetMessageState(x)))
                .ToList();

            // Wait for all delete requests to complete
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // Accumulate status
            bool status = true;
            // Every task is awaited and one false makes the result false; with no invalid messages
            // the list is empty and the result stays true.
            foreach (var task in tasks)
            {
                status &= await task.ConfigureAwait(false);
            }

            return allDroppedIndicatorsStored & status;
        }

        /// <summary>
        /// Collects the distinct flow tags of messages whose store status is not Success;
        /// duplicates collapse in the set, and an all-Success batch yields an empty set.
        /// </summary>
        private static HashSet<string> CreateDroppedIndicators(ICollection<(Status MsgStatus, Message Msg)> receivedMessages)
        {
            HashSet<string> droppedIndicatorsSet = new HashSet<string>();
            var list = receivedMessages.Where(m => m.MsgStatus != Status.Success).Select(m => m.Msg);
            foreach (var item in list)
            {
                droppedIndicatorsSet.Add(item.Control.FlowTag);
            }

            return droppedIndicatorsSet;
        }

        /// <summary>
        /// Reads up to MStoreReadSize messages for the connection, each paired with its own status,
        /// and returns them with the overall query status. On exception the result is
        /// ServiceFailure with a null collection.
        /// </summary>
        private async Task<(Status, ICollection<(Status, Message)>)> QueryMessagesAsync(string connectionId)
        {
            Stopwatch sw = Stopwatch.StartNew();

            (Status, ICollection<(Status, Message)>) msgStoreRetrieveResult;

            try
            {
                // The configured read size is cast to uint for the store call; the metric and log
                // below are emitted for every outcome, including failure.
                var queryResult = await _messageStore.QueryMessagesAsync(
                        connectionId,
                        (uint)_config.MStoreReadSize,
                        new OperationContext { OperationTimeQuota = _config.RedisOperationTimeout })
                    .ConfigureAwait(false);

                msgStoreRetrieveResult = (queryResult.Item1, queryResult.Item2);
            }
            catch (Exception ex)
            {
                // It's important to trap an exception here (e.g. missed redis deadline).
                // If we throw there, ProcessAsync will terminate and we'll never continue message store processing for that connection.
                _logger.LogError($"Error while reading from message store for connection {connectionId} - {ex}");
                msgStoreRetrieveResult = (Status.ServiceFailure, null);
            }

            _metrics.SendMessageStoreQueryMetric(sw.ElapsedMilliseconds, msgStoreRetrieveResult.Item1.ToInvariantString());
            // The null-conditional count logs zero messages when the collection is null after a
            // failed query.
            _logger.LogInformation($"Received {msgStoreRetrieveResult.Item1} result from message store for connection {connectionId}" + $" with {msgStoreRetrieveResult.Item2?.Count ?? 0} message(s)");
            return msgStoreRetrieveResult;
        }

        /// <summary>
        /// Emits one metric per (status, flow tag) pair with totals from the whole ProcessAsync
        /// call, tagged with the caller-supplied iteration number.
        /// </summary>
        private void SendAggregateReceivedMessagesMetrics(Dictionary<(Status MsgStatus, string FlowTag), int> msgStatusesPerFlowTagAndStatus, int iteration)
        {
            foreach (var entry in msgStatusesPerFlowTagAndStatus)
            {
                _logger.LogInformation("Received {count} messages for flowtag {flowTag} with status {status}", entry.Value, entry.Key.FlowTag, entry.Key.MsgStatus);
                _metrics.SendMessageStoreQueriedMessagesOnMsgStoreProcessMetric(entry.Value, entry.Key.FlowTag.ToString(), iteration.ToString(), entry.Key.MsgStatus.ToInvariantString());
            }
        }

        /// <summary>
        /// Counts only the current batch in a fresh dictionary, so each call reports per-batch
        /// figures independent of the running totals in ProcessAsync.
        /// </summary>
        private void SendMessageStatusesMetrics(ICollection<(Status, Message)> receivedMessages)
        {
            var msgCountPerStatusAndFlowTag = new Dictionary<(Status MsgStatus, string FlowTag), int>(8);
            AggregateCurrentIterationMessageStatusPerFlowTagForMetrics(receivedMessages, msgCountPerStatusAndFlowTag);
            foreach (var entry in msgCountPerStatusAndFlowTag)
            {
                _logger.LogInformation($"Received {entry.Value} messages for flowtag {entry.Key.FlowTag} with status {entry.Key.MsgStatus}");
                _metrics.SendMessageStoreReceivedStatusesMetric(entry.Value, entry.Key.FlowTag.ToString(), entry.Key.MsgStatus.ToInvariantString());
            }
        }

        /// <summary>
        /// Increments the count under each message's (status, flow tag) key, inserting 1 on first
        /// sight, and mutates the dictionary passed in. Example: Success/A, Success/A,
        /// MessageExpired/B gives (Success, A) = 2 and (MessageExpired, B) = 1.
        /// </summary>
        private static void AggregateCurrentIterationMessageStatusPerFlowTagForMetrics(ICollection<(Status, Message)> receivedMessages, Dictionary<(Status MsgStatus, string FlowTag), int> msgStatusesPerFlowTagAndStatus)
        {
            foreach (var receivedMessage in receivedMessages)
            {
                var key = (receivedMessage.Item1, receivedMessage.Item2.Control.FlowTag);
                if (!msgStatusesPerFlowTagAndStatus.ContainsKey(key))
                {
                    msgStatusesPerFlowTagAndStatus[key] = 1;
                }
                else
                {
                    msgStatusesPerFlowTagAndStatus[key]++;
                }
            }
        }

        /// <summary>
        /// Consumes response tasks in completion order until the list is empty. Returns true if any
        /// response was generated by the client or marked client-intended; service-generated
        /// responses are only dropped from the list.
        /// </summary>
        private async Task<bool> WaitResponsesAsync(string connectionId, List<(Message, bool, Task<UpstreamResponse>)> sentRequests)
        {
            bool responseFromClient = false;

            // Keep track of those messages that appear to have been delivered to the client, but for which we didn't receive any response.
            // We'll remove them from the message store at the end of processing.
            HashSet<Message> deliveredWithoutResponse = new HashSet<Message>();

            while (sentRequests.Count != 0)
            {
                _logger.LogDebug("Waiting for {sentRequests.Count} response(s) for connection {connectionId}", sentRequests.Count, connectionId);
                // Loop while we have any requests pending response
                var readyResponseTask = await Task.WhenAny(sentRequests.Select(x => x.Item3).ToList()).ConfigureAwait(false);

                // Deal with all responses received for pending requests sent to client
                var result = await readyResponseTask.ConfigureAwait(false);
                if (result.GeneratedBy == ResponseGeneratedBy.Client || result.GeneratedBy == ResponseGeneratedBy.ClientIntended)
                {
                    _logger.LogDebug("Received response from client for mstore request {result.RequestID} for connection {connectionId}", result.RequestID, connectionId);
                    responseFromClient = true;
                    // The completed entry is found by task reference; entries before it in the
                    // list were forwarded earlier in the batch and are still unanswered.
                    int index = sentRequests.FindIndex(x => x.Item3 == readyResponseTask);
                    if (index != -1)
                    {
                        _metrics.SendMessageStoreResponseViaMessageStoreMetric(sentRequests[index].Item1.Control.FlowTag);

                        // All skipped responses probably lost due to a failure. Assume they are consume by the client.
                        // So need to mark for deletion later.
                        for (int i = 0; i < index; i++)
                        {
                            // Example: with R1, R2 and R3 pending and R3 answered first, R1 and R2
                            // are added here; if R1 is answered later it leaves this set and is
                            // deleted as Delivered instead.
                            deliveredWithoutResponse.Add(sentRequests[i].Item1);
                        }

                        // Retrieve found item and remove element from array and remove it from "sent" list since we received the response.
                        var (message, sync, _) = sentRequests[index];
                        sentRequests.RemoveAt(index);

                        // Protect against response coming late (multiple responses), in which case
                        // we would be in a state of having a second response and because the first 
                        // response already marked delivered to state.delivered we wouldn't pass
                        // beyond this point.
                        deliveredWithoutResponse.Remove(message);

                        // Don't block while inserting the response (we've confirmed that it's been consumed by the client)
                        if (sync)
                        {
                            // The trouter-request header of the response identifies the delivery;
                            // without it the response is not relayed, but the message is still
                            // deleted below.
                            var requestHeader = TrouterRequestHeader.Parse(result.Headers.GetValueOrDefault("trouter-request", null));
                            if (requestHeader != null)
                            {
                                _logger.LogInformation($"Sending response from client for mstore request {requestHeader.DeliveryId}:{result.RequestID} for connection {connectionId} with status code {result.Status}");
                                // The relay is not awaited, so the loop goes on to the next
                                // response while it runs.
                                _service
                                    .SendUnexpectedResponseAsync(connectionId, result, UnexpectedResponseType.MessageStore, requestHeader)
                                    .ContinueAsynchronously(_logger, nameof(WaitResponsesAsync));
                            }
                            else
                            {
                                _logger.LogWarning("Unable find header trouter-request");
                            }
                        }

                        // Delete it from the store asynchronously
                        DeleteMessageAsync(connectionId, message, MessageState.Delivered).ContinueAsynchronously(_logger, nameof(WaitResponsesAsync));
                    }
                }
                else
                {
                    // The entry is removed so the loop can finish, but the message is neither
                    // deleted nor counted as a client response, so it remains in the store.
                    _logger.LogDebug("Received response generated by trouter for request {result.RequestID} for connection {connectionId}", result.RequestID, connectionId);
                    // It was not response from client, so just stop waiting for it, but not stop the processing.
                    int index = sentRequests.FindIndex(x => x.Item3 == readyResponseTask);
                    if (index != -1)
                    {
                        sentRequests.RemoveAt(index);
                    }
                }
            }

            // Remove those requests which appear to have been delivered to the client but were never responded.
            foreach (var message in deliveredWithoutResponse)
            {
                // These deletes run after the loop without being awaited and stamp Unconfirmed; a
                // message answered after being skipped was already taken out of this set.
                DeleteMessageAsync(connectionId, message, MessageState.Unconfirmed).ContinueAsynchronously(_logger, nameof(WaitResponsesAsync));
            }

            return responseFromClient;
        }

        /// <summary>
        /// Stamps state and conclusion time onto the caller's Message before deleting, and always
        /// passes ClientResponseReceived as cause, also for Expired, Invalid and Unconfirmed
        /// deletes. Success and NoContent both return true, so a message already gone counts as
        /// deleted.
        /// </summary>
        private async Task<bool> DeleteMessageAsync(string connectionId, Message message, MessageState state)
        {
            Stopwatch sw = Stopwatch.StartNew();
            message.Control.State = state;
            message.Control.ConcludedTime = DateTime.UtcNow;

            Status status;
            try
            {
                status = await _messageStore.DeleteMessageAsync(
                        connectionId,
                        message,
                        new OperationContext { OperationTimeQuota = _config.RedisOperationTimeout, Cause = OperationContext.DeletionCause.ClientResponseReceived })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error while deleting from message store for connection {connectionId} by sequence number {message.Control.SequenceNumber} - {ex}");
                status = Status.ServiceFailure;
            }

            _metrics.SendMessageStoreDeleteMetric(sw.ElapsedMilliseconds, status.ToInvariantString());
            return status == Status.Success || status == Status.NoContent;
        }

        /// <summary>
        /// Forwards every Success-status message and returns (message, sync flag, response task)
        /// for each forwarded one. A payload that fails to deserialize is logged and filtered out
        /// by its null task, so it is neither forwarded nor deleted here.
        /// </summary>
        private List<(Message, bool, Task<UpstreamResponse>)> SendValidRequestsToClient(ICollection<(Status, Message)> receivedMessages) =>
            receivedMessages.Where(x => x.Item1 == Status.Success).Select(x => 
            {
                try {
                    var (requestId, request) = TrouterRequest.Deserialize(x.Item2.Payload);
                    // The returned task is kept, not awaited, so all messages of the batch are
                    // forwarded concurrently.
                    var resultTask = PrepareAndForwardMessageToClient(x, requestId, request);

                    // Sync is set when the X-Trouter-Delivery-Control header contains "sync"
                    // anywhere, ignoring case; for example "Sync" matches.
                    var syncHeader = request.RequestHeaders.ContainsKey("X-Trouter-Delivery-Control")
                        && request.RequestHeaders["X-Trouter-Delivery-Control"].IndexOf("sync", StringComparison.OrdinalIgnoreCase) >= 0;

                    return (x.Item2, syncHeader, resultTask);
                } catch (Exception ex) {
                    _logger.LogError(ex, "Error deserializing data from message store (id={MessageId}, shortUrl={ShortUrl})", 
                        x.Item2.Control.Id, x.Item2.Context.ShortUrl);
                    return (null, false, null);
                }
            }).Where(item => item.Item3 != null).ToList();

        /// <summary>
        /// Adds the message's store sequence number to the trouter-request header JSON and opens a
        /// Producer activity. It then forwards the request through the service with MStore as the
        /// source and returns the response.
        /// </summary>
        private async Task<UpstreamResponse> PrepareAndForwardMessageToClient((Status MStoreStatus, Message Message) messageResult, int requestId, TrouterRequest request)
        {
            Activity activity = null;
            try
            {
                // Mutates the deserialized request's headers; an absent trouter-request header
                // starts from an empty string.
                request.RequestHeaders["trouter-request"] = TrouterRequestHeader.AppendSequenceNumberToJson(
                    request.RequestHeaders.GetValueOrDefault("trouter-request", string.Empty),
                    messageResult.Message.Control.SequenceNumber);

                // The activity is linked to a parent trace context when one is found in the
                // headers. StartActivity returns null when nothing listens to this source, hence
                // the null-conditional calls below.
                activity = TracingUtils.TryGetParentActivityContext(request.RequestHeaders, out ActivityContext parentContext)
                    ? MessageStoreProcessorActivitySource.StartActivity(
                        "HandleMsgStoreMessage",
                        kind: ActivityKind.Producer,
                        parentContext: parentContext)
                    : MessageStoreProcessorActivitySource.StartActivity(
                        "HandleMsgStoreMessage",
                        kind: ActivityKind.Producer);
                // The stopwatch is handed to Forward already running.
                var s = Stopwatch.StartNew();
                var result = await _service.Forward(
                        requestId,
                        request.ConnectionId,
                        request.RequestHeaders,
                        request.HttpMethod,
                        request.PathAndQuery,
                        request.RequestBodyAsString,
                        s,
                        TrouterRequestSource.MStore)
                    .ConfigureAwait(false);

                // Report error only if the downstream response is received to indicate an error occured while processing this message.
                if (result.GeneratedBy == ResponseGeneratedBy.Trouter)
                {
                    activity?.SetStatus(ActivityStatusCode.Error);
                }

                return result;
            }
            finally
            {
                // Disposing in finally ends the activity on every path; an exception from Forward
                // still surfaces when WaitResponsesAsync awaits the response task.
                activity?.Dispose();
            }
        }
    }
}
