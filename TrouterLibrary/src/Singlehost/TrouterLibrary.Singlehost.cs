/*
 * In-memory, single-process versions of the stores a trouter node needs: connection-to-endpoint
 * mappings, pending messages, per-user throttling counters and user activity records. Mapping
 * storage splits its dictionaries into ten shards picked by a hash of the connection id and locks
 * only the chosen shard dictionary. The message store guards all connections with one lock. The
 * throttling cache counts attempts in concurrent dictionaries, and a background loop started by
 * its constructor purges them until Dispose stops it. The activity store keeps states and last
 * send times in two dictionaries, each locked on its own, and answers every call with an already
 * completed task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Common.MessageStore;
using Common.RoutingTable;
using Common.Tasks;
using Common.Util;

using TrouterLibrary.Forwarder.UserActivity;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter;

namespace TrouterLibrary.Singlehost
{
    public sealed class InMemoryMappingStorage : IMappingUpdater, IDisposable, IMappingGetter, IAllocationUserStore
    {
        /// <summary>
        /// Fixed shard count; GetShard reduces every hash modulo this value, so both shard arrays
        /// use the same index for a given connection id.
        /// </summary>
        private const int _numberOfShards = 10;

        private readonly ILogger _logger;
        private readonly TimeSpan _discoveryRetryDelay;

        /// <summary>
        /// One registration of a connection; a connection id can hold several of these, one per
        /// StoreMappingAsync call.
        /// </summary>
        private sealed class EndpointInfo
        {
            public string ConnectTimestamp;
            public byte[] UsernameHash;
            public string EndpointId;
        }
        /// <summary>
        /// Connection id to its endpoint list, sharded; a list is dropped from its shard as soon as
        /// it becomes empty, so every stored list has at least one entry.
        /// </summary>
        private readonly Dictionary<string, List<EndpointInfo>>[] _connectedUsers = new Dictionary<string, List<EndpointInfo>>[_numberOfShards];
        /// <summary>
        /// Connection id to its allocation user, sharded the same way as the endpoint dictionaries
        /// but kept and locked separately.
        /// </summary>
        private readonly Dictionary<string, AllocationUser>[] _mappedUsers = new Dictionary<string, AllocationUser>[_numberOfShards];
        /// <summary>
        /// Completed tasks built once and returned from every call that needs that result, so no
        /// new task is allocated per call.
        /// </summary>
        private readonly Task<bool> _finishedTask = Task.FromResult(true);
        private readonly Task<byte[]> _finishedNullTask = Task.FromResult<byte[]>(null);
        private readonly Task<bool> _falseFinishedTask = Task.FromResult(false);

        /// <summary>
        /// The retry delay is the pause between discovery passes in StartFetchMapping.
        /// </summary>
        public InMemoryMappingStorage(ILoggerFactory loggerFactory, TimeSpan discoveryRetryDelay)
        {
            _logger = loggerFactory.CreateLogger(nameof(InMemoryMappingStorage));
            _discoveryRetryDelay = discoveryRetryDelay;
            // Every shard gets its dictionary up front, so later methods can lock a shard without
            // checking for null.
            for (int i = 0; i < _numberOfShards; i++)
            {
                _connectedUsers[i] = new Dictionary<string, List<EndpointInfo>>();
                _mappedUsers[i] = new Dictionary<string, AllocationUser>();
            }
        }

        public void Dispose()
        {
            for(int i = 0; i < _numberOfShards; i++)
            {
                _connectedUsers[i].Clear();
                _mappedUsers[i].Clear();
            }
        }

        private static Dictionary<string, TValue> GetShard<TValue>(string connectionId, Dictionary<string, TValue>[] shards)
        {
            // Hashing the id and taking the absolute value modulo ten picks the shard; a hash of
            // 37 or -37 gives shard 7, so a given id always lands in the same dictionary.
            var index = Math.Abs(StableStringHasher.GetStableHashCode(connectionId)) % _numberOfShards;
            return shards[index];
        }

        public Task<Dictionary<string, long>> GetNumberOfMappingsAsync(CancellationToken token)
        {
            throw new NotImplementedException("GetNumberOfMappingsAsync is not supported in single host");
        }

        public Task<byte[]> GetUsernameHashByConnectionIdAsync(string connectionId, SendGetMappingTelemetry telemetry)
        {
            var shard = GetShard(connectionId, _connectedUsers);
            lock(shard)
            {
                if(shard.TryGetValue(connectionId, out var endpoints))
                {
                    // The list is never empty here because RemoveMappingAsync drops empty lists,
                    // so the hash of the first stored endpoint is returned.
                    return Task.FromResult(endpoints.FirstOrDefault().UsernameHash);
                }
            }
            return _finishedNullTask;
        }

        public Task<bool> RemoveMappingAsync(string connectionId, string connectTimestamp, string endpointId, SendUpdateMappingTelemetry telemetry)
        {
            var shard = GetShard(connectionId, _connectedUsers);
            lock (shard)
            {
                if (shard.TryGetValue(connectionId, out var endpoints))
                {
                    // Endpoints are matched on connect timestamp alone; every entry with that
                    // timestamp is removed and the endpoint id plays no part in the match.
                    _ = endpoints.RemoveAll(x => x.ConnectTimestamp == connectTimestamp);
                    // Removing the empty list keeps the rule that a stored list always has an
                    // entry, which GetUsernameHashByConnectionIdAsync and GetMappingAsync rely on.
                    if(endpoints.Count == 0)
                    {
                        shard.Remove(connectionId);
                    }
                }
            }
            return _finishedTask;
        }

        /// <summary>
        /// Returns the queue at once and fills it from a background task; the reader consumes
        /// endpoints while discovery keeps running until it stops or the token is cancelled.
        /// </summary>
        public UniqueQueue<(string buid, string buidInstance, string connectTs, string endpointId)> StartFetchMapping(string connectionId, SendGetMappingTelemetry telemetry, CancellationToken token, Action<bool> onDiscoveryIterationStatusChange = null)
        {
            _logger.LogTrace("Fetching user endpoints for connectionId {connectionId}", connectionId);

            // Any number of writers may send but only one reader may consume, and continuations
            // never run inline on the sending thread.
            var channelOptions = new UnboundedChannelOptions
            {
                AllowSynchronousContinuations = false,
                SingleWriter = false,
                SingleReader = true
            };
            var result = new UniqueQueue<(string buid, string buidInstance, string connectTs, string endpointId)>(channelOptions);

            Task.Run(async () =>
            {
                try
                {
                    // The iteration number is passed on because only the first pass may end
                    // discovery early.
                    var iteration = 1;
                    while (!(token.IsCancellationRequested))
                    {
                        var continueDiscovery = DiscoveryIteration(connectionId, result, iteration);
                        // The callback reports true after every finished pass and false once when
                        // a pass throws.
                        onDiscoveryIterationStatusChange?.Invoke(true);
                        if (!continueDiscovery)
                        {
                            break;
                        }
                        iteration++;
                        // The result of the delay is not checked; after a cancelled delay the loop
                        // condition sees the cancelled token and exits.
                        await _discoveryRetryDelay.DelayDontThrow(token).ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // Completing the queue tells the reader no more endpoints will come; on an
                    // exception the queue is failed instead.
                    result.Complete();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Unexpected error while getting mapping for connection {connectionId} - {ex}");
                    onDiscoveryIterationStatusChange?.Invoke(false);
                    result.Fail(ex);
                }
            }, token).ContinueAsynchronouslyIgnoreExceptions();

            return result;
        }

        private bool DiscoveryIteration(string connectionId, UniqueQueue<(string buid, string buidInstance, string connectTs, string endpointId)> result, int iteration)
        {
            List<EndpointInfo> endpoints = null;

            var shard = GetShard(connectionId, _connectedUsers);
            lock (shard)
            {
                if (shard.TryGetValue(connectionId, out var eps))
                {
                    // The list is copied inside the lock so the sends below run without holding
                    // the shard and cannot see later changes to the list.
                    endpoints = eps.ToList();
                }
            }
            if (endpoints != null)
            {
                foreach (var endpoint in endpoints)
                {
                    // Every endpoint is reported as living on this node, "localhost" with instance
                    // "0"; each pass sends all endpoints again.
                    result.Send(("localhost", "0", endpoint.ConnectTimestamp, endpoint.EndpointId));
                }
            }

            // Discovery ends only when the very first pass finds no endpoints; from the second
            // pass on it always continues, so only cancellation stops it then.
            if (iteration == 1 && endpoints == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The one store of the single host answers at once: this node ("localhost", instance "0",
        /// as in discovery) when the connection has an endpoint, no node otherwise.
        /// </summary>
        public Task<IReadOnlyList<MappingResult>> GetMappingAsync(string connectionId, CancellationToken token)
        {
            bool connected;
            var shard = GetShard(connectionId, _connectedUsers);
            lock (shard)
            {
                connected = shard.ContainsKey(connectionId);
            }
            var result = new MappingResult(true, connected ? new[] { ("localhost", "0") } : null);
            return Task.FromResult<IReadOnlyList<MappingResult>>(new[] { result });
        }

        public Task<bool> StoreMappingAsync(string connectionId, string connectTimestamp, byte[] usernameHash, string endpointId, SendUpdateMappingTelemetry telemetry)
        {
            _logger.LogTrace("Storing connected connectionId {connectionId}", connectionId);

            var shard = GetShard(connectionId, _connectedUsers);
            lock (shard)
            {
                // The first store for a connection creates its list; later stores append, so the
                // same timestamp and endpoint can be stored twice.
                if(!shard.TryGetValue(connectionId, out var list))
                {
                    list = new List<EndpointInfo>();
                    shard.Add(connectionId, list);
                }
                list.Add(new EndpointInfo() { ConnectTimestamp = connectTimestamp, UsernameHash = usernameHash, EndpointId = endpointId });
            }

            return _finishedTask;
        }

        public Task<bool> IsAnyRedisPairBrokenAsync()
        {
            return _falseFinishedTask;
        }

        public Task<bool> StoreUserForConnection(string connectionId, AllocationUser user, SendUpdateMappingTelemetry telemetry)
        {
            _logger.LogTrace("Storing user for connectionId {connectionId}", connectionId);

            var shard = GetShard(connectionId, _mappedUsers);
            lock(shard)
            {
                // Storing overwrites any user already held for the connection.
                shard[connectionId] = user;
            }
            return _finishedTask;
        }

        public Task<bool> RemoveUserForConnection(string connectionId, SendUpdateMappingTelemetry telemetry)
        {
            _logger.LogTrace("Removing user for connectionId {connectionId}", connectionId);

            var shard = GetShard(connectionId, _mappedUsers);
            lock(shard)
            {
                shard.Remove(connectionId);
            }
            return _finishedTask;
        }

        public Task<AllocationUser> RetrieveUserForConnection(string connectionId, SendGetMappingTelemetry telemetry)
        {
            _logger.LogTrace("Retrieving user for connectionId {connectionId}", connectionId);

            var shard = GetShard(connectionId, _mappedUsers);
            lock(shard)
            {
                // An unknown connection yields the default value of AllocationUser.
                return Task.FromResult(shard.TryGetValue(connectionId, out var allocationUser) ? allocationUser : default);
            }
        }
    }

    public sealed class InMemoryMessageStore : IMessageStore, IDisposable
    {
        /// <summary>
        /// Upper bound on unexpired messages per connection, checked in StoreMessageAsync after
        /// expired ones are purged.
        /// </summary>
        private readonly int _maxNumberOfPendingMessages;
        private readonly object _lock = new object();
        /// <summary>
        /// Connection id to its message queue in delivery order; empty queues are removed by
        /// DeleteMessageAsync.
        /// </summary>
        private readonly Dictionary<string, List<Message>> _messagesForConnectionId = new Dictionary<string, List<Message>>();
        /// <summary>
        /// The flows of each connection that lost messages, kept under the same lock until the
        /// client confirms the loss it was told of.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, DroppedIndicator>> _droppedIndicators = new Dictionary<string, Dictionary<string, DroppedIndicator>>();
        /// <summary>
        /// Cached not-found answer with an empty list, handed back for every query on a connection
        /// with no queue.
        /// </summary>
        private readonly Task<(Status, IList<(Status, Message)>)> _notFoundResult = Task.FromResult((Status.EntityNotFound, (IList<(Status, Message)>)Array.Empty<(Status, Message)>()));

        public InMemoryMessageStore(int maxNumberOfPendingMessages)
        {
            _maxNumberOfPendingMessages = maxNumberOfPendingMessages;
        }

        public Task<Status> DeleteMessageAsync(string connectionId, Message message, OperationContext context)
        {
            int num;
            lock (_lock)
            {
                if (_messagesForConnectionId.TryGetValue(connectionId, out var messages))
                {
                    // Matching is by message control id, so a caller only needs a message carrying
                    // the same id, not the stored instance.
                    num = messages.RemoveAll((Message x) => x.Control.Id == message.Control.Id);
                    if (messages.Count == 0)
                    {
                        _ = _messagesForConnectionId.Remove(connectionId);
                    }
                }
                else
                {
                    num = 0;
                }
            }
            // Success only if at least one message was removed; a missing connection and an
            // unknown id both give EntityNotFound.
            return Task.FromResult(num == 0 ? Status.EntityNotFound : Status.Success);
        }

        /// <summary>
        /// Removes the flow's indicator only when it is the one the client was told of (same
        /// update time), so a loss recorded since then is still reported.
        /// </summary>
        public Task<Status> DeleteMessageDroppedIndicatorAsync(string connectionId, DroppedIndicator droppedIndicator, OperationContext context)
        {
            lock (_lock)
            {
                // A null flow tag is looked up as the empty string, matching how
                // SetMessageDroppedIndicatorAsync stores it.
                if (_droppedIndicators.TryGetValue(connectionId, out var indicators)
                    && indicators.TryGetValue(droppedIndicator.FlowTag ?? string.Empty, out var stored)
                    && stored.UpdateTime == droppedIndicator.UpdateTime)
                {
                    indicators.Remove(stored.FlowTag);
                    if (indicators.Count == 0)
                    {
                        _droppedIndicators.Remove(connectionId);
                    }
                    return Task.FromResult(Status.Success);
                }
            }
            return Task.FromResult(Status.EntityNotFound);
        }

        public Task<Status> ClearQueueObservationFlagsAsync(string connectionId, OperationContext context)
        {
            return Task.FromResult(Status.Success);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns copies of the stored indicators so callers cannot change the stored update time;
        /// an unknown connection gets Success with an empty list, not EntityNotFound.
        /// </summary>
        public Task<(Status Status, IList<(Status Status, DroppedIndicator DroppedIndicator)> Results)> GetMessageDroppedIndicatorsAsync(string connectionId, OperationContext context)
        {
            lock (_lock)
            {
                if (_droppedIndicators.TryGetValue(connectionId, out var indicators))
                {
                    IList<(Status, DroppedIndicator)> results = indicators.Values
                        .Select(i => (Status.Success, new DroppedIndicator { FlowTag = i.FlowTag, UpdateTime = i.UpdateTime }))
                        .ToList();
                    return Task.FromResult((Status.Success, results));
                }
            }
            return Task.FromResult((Status.Success, (IList<(Status, DroppedIndicator)>)Array.Empty<(Status, DroppedIndicator)>()));
        }

        public Task<(Status Status, IList<(Status Status, Message Message)> Results)> QueryMessagesAsync(string connectionId, uint count, OperationContext context)
        {
            // One timestamp is taken before the lock so every message in a query is judged against
            // the same moment.
            var now = DateTime.UtcNow;

            lock (_lock)
            {
                if (_messagesForConnectionId.TryGetValue(connectionId, out var messages))
                {
                    var results = new List<(Status Status, Message Message)>(messages.Count);
                    // At most count messages are returned from the head of the queue; with count 2
                    // and a queue of five, only the first two come back.
                    for (var i = 0; i < messages.Count && i < count; i++)
                    {
                        var message = messages[i];
                        // Expired messages are returned with ExpiredLifetime but left in the
                        // queue; StoreMessageAsync purges them later.
                        var status = message.Control.ExpirationTime <= now ? Status.ExpiredLifetime : Status.Success;
                        results.Add((status, message));
                    }
                    return Task.FromResult((Status.Success, (IList<(Status, Message)>)results));
                }
            }
            return _notFoundResult;
        }

        public Task<Status> SetMessageDroppedIndicatorAsync(string connectionId, string flowTag, OperationContext context)
        {
            lock (_lock)
            {
                if (!_droppedIndicators.TryGetValue(connectionId, out var indicators))
                {
                    indicators = new Dictionary<string, DroppedIndicator>();
                    _droppedIndicators.Add(connectionId, indicators);
                }
                // A null flow tag becomes the empty string so it can be a dictionary key.
                flowTag ??= string.Empty;
                // Setting again for the same flow replaces the update time, so a delete carrying
                // the older time will no longer match.
                indicators[flowTag] = new DroppedIndicator { FlowTag = flowTag, UpdateTime = DateTime.UtcNow };
            }
            return Task.FromResult(Status.Success);
        }

        public Task<Status> StoreMessageAsync(string connectionId, Message message, OperationContext context, TimeSpan assumeSoonerExpiration = default)
        {
            var now = DateTime.UtcNow;

            // The lifetime is shortened by assumeSoonerExpiration before the check: a message
            // expiring in 30 seconds with 60 seconds assumed is rejected with ExpiredLifetime and
            // never stored.
            if (message.Control.ExpirationTime - assumeSoonerExpiration <= now)
            {
                return Task.FromResult(Status.ExpiredLifetime);
            }

            lock (_lock)
            {
                // A queue is created for a new connection before the checks below, so a rejected
                // message can leave an empty queue behind.
                if (!_messagesForConnectionId.TryGetValue(connectionId, out var messages))
                {
                    messages = new List<Message>();
                    _messagesForConnectionId.Add(connectionId, messages);
                }

                // A second message with an id already in the queue is an error and throws, rather
                // than returning a status.
                if (messages.Find((Message x) => x.Control.Id == message.Control.Id) != null)
                {
                    throw new Exception($"Message with ID {message.Control.Id} is already stored in MStore");
                }

                // Remove expired messages
                _ = messages.RemoveAll((Message x) => x.Control.ExpirationTime <= now);

                // Because expired messages were purged first, only live messages count against the
                // limit.
                if (messages.Count >= _maxNumberOfPendingMessages)
                {
                    // Queue limit reached.
                    return Task.FromResult(Status.QueueLimitReached);
                }

                //
                // Simple prioritization, insert messages with priority == critical at the first found non-critical message in the same queue
                //
                if (message.Control.Priority == Priority.Critical)
                {
                    // Critical messages go before the first non-critical one, so they stay in
                    // arrival order among themselves: queue C1, N1, N2 plus C2 becomes C1, C2, N1,
                    // N2.
                    for (var i = 0; i < messages.Count; i++)
                    {
                        if (messages[i].Control.Priority != Priority.Critical)
                        {
                            messages.Insert(i, message);
                            return Task.FromResult(Status.Stored);
                        }
                    }
                }
                // Non-critical messages, and critical ones when the queue holds only critical
                // messages, go to the end.
                messages.Add(message);
                return Task.FromResult(Status.Stored);
            }
        }
    }

    public class InMemoryThrottlingCache : Trouter.PolicyController.IThrottlingCache, IDisposable
    {
        /// <summary>
        /// Counter for one user and action; the creation time fixes the window, so later attempts
        /// do not extend it.
        /// </summary>
        private sealed class ThrottlingData
        {
            public int Attempts;
            public readonly DateTime Created = DateTime.UtcNow;
        }
        private readonly Dictionary<string, Trouter.PolicyController.ThrottlingConfig> _configuration;
        /// <summary>
        /// Interval between purge passes of the background loop.
        /// </summary>
        private readonly TimeSpan _delay = TimeSpan.FromSeconds(1);
        
        /// <summary>
        /// Cancelling this source ends the purge loop; the completion source is set once the loop
        /// has exited, which Dispose waits on.
        /// </summary>
        private readonly CancellationTokenSource _stopSource = new CancellationTokenSource();
        private readonly TaskCompletionSource<bool> _stoppedSource = new TaskCompletionSource<bool>();
        /// <summary>
        /// Action type to per-user counters; it holds exactly the keys of the configuration, and
        /// only the counter dictionaries are changed afterwards.
        /// </summary>
        private readonly Dictionary<string, ConcurrentDictionary<string, ThrottlingData>> _throttlingData = new Dictionary<string, ConcurrentDictionary<string, ThrottlingData>>();

        public InMemoryThrottlingCache(TrouterLibrary.Interfaces.ITrouterConfiguration configuration, ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger("InMemoryThrottlingCache");

            // Two throttled actions: "Sign" counts per hour with the policy controller limit,
            // "Request" counts per minute with the client-to-client limit.
            _configuration = new Dictionary<string, Trouter.PolicyController.ThrottlingConfig>
            {
                {
                    "Sign",
                    new Trouter.PolicyController.ThrottlingConfig
                    {
                        LimitResetPeriod = TimeSpan.FromHours(1),
                        Limit = configuration.PolicyControllerLimitPerHour
                    }
                },
                {
                    "Request",
                    new Trouter.PolicyController.ThrottlingConfig
                    {
                        LimitResetPeriod = TimeSpan.FromMinutes(1),
                        Limit = configuration.Client2ClientLimitPerMinute
                    }
                }
            };
            foreach (var action in _configuration)
            {
                _throttlingData.Add(action.Key, new ConcurrentDictionary<string, ThrottlingData>());
            }
            // The purge loop starts here and runs until Dispose; its failures go to the logger.
            StartAsync().ContinueAsynchronously(logger, ".ctor", 41);
        }

        private async Task StartAsync()
        {
            // The loop keeps going while the delay finishes with true and exits once the stop
            // token is cancelled.
            while (await _delay.DelayDontThrow(_stopSource.Token).ConfigureAwait(false))
            {
                RemoveOldRecords(DateTime.UtcNow);
            }
            _stoppedSource.SetResult(true);
        }

        /// <summary>
        /// Takes the current time as a parameter so a pass can be run for any given moment.
        /// </summary>
        protected void RemoveOldRecords(DateTime utcNow)
        {
            foreach (var action in _configuration)
            {
                // A record is old once its age reaches the reset period: with a one-minute period
                // at 12:00:30, records created at or before 11:59:30 are removed.
                var expiration = utcNow.Add(-action.Value.LimitResetPeriod);
                var data = _throttlingData[action.Key];
                // Removing entries while enumerating a concurrent dictionary is allowed; counters
                // added during the pass may or may not be seen.
                foreach (var item in data)
                {
                    if (item.Value.Created <= expiration)
                    {
                        _ = data.TryRemove(item.Key, out _);
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            _stopSource.Cancel();
            // Blocks until the purge loop has seen the cancellation and exited, so the token
            // source is not disposed while the loop still uses it.
            _stoppedSource.Task.Wait();
            _stopSource.Dispose();
        }

        public Task<bool> IsUserActionThrottledAsync(string userId, string tenantId, string actionType)
        {
            // Action types outside the configuration are never throttled and are not counted.
            if (!_configuration.TryGetValue(actionType, out var throttleConfig))
            {
                return Task.FromResult(false);
            }
            // The first attempt creates a counter at one; each later attempt in the window
            // increments it atomically.
            var currentRecord = _throttlingData[actionType].AddOrUpdate(userId, new ThrottlingData { Attempts = 1 }, (_, currentValue) =>
            {
                Interlocked.Increment(ref currentValue.Attempts);
                return currentValue;
            });
            // Throttled once attempts exceed the limit: with a limit of 5, the sixth attempt in
            // the window and every one after return true until a purge removes the record.
            return Task.FromResult(currentRecord.Attempts > throttleConfig.Limit);
        }
    }

    public sealed class InMemoryUserActivityStore : IUserActivityStore, IDisposable
    {
        private readonly IForwarderConfiguration _configuration;
        /// <summary>
        /// Key to the last accepted state, its state time, the trouter id, the update timestamp and
        /// whether a disconnection was recorded.
        /// </summary>
        private readonly Dictionary<string, (string ActivityState, long StateTimestamp, string Tcid, long Timestamp, bool disconnected)> _activities;
        /// <summary>
        /// Key to the Unix millisecond time of the last send, written by SetLastSendingTime.
        /// </summary>
        private readonly Dictionary<string, long> _sendings;
        public InMemoryUserActivityStore(IForwarderConfiguration configuration)
        {
            _configuration = Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(configuration);
            _activities = new Dictionary<string, (string, long, string, long, bool)>();
            _sendings = new Dictionary<string, long>();
        }

        public Task<UserActivityUpsertResponse> UpsertUserActivity(UserActivityUpdate activity)
        {
            var result = UserActivityUpsertResults.None;
            var stateTimestampAdvanced = false;
            var resActivityState = activity.ActivityState;
            var resStateTimestamp = activity.StateTimestamp;
            DateTimeOffset? lastSentTimestampOffset;

            lock (_activities)
            {
                if (_activities.TryGetValue(activity.Key, out var oldValue))
                {
                    // Updates must carry a strictly newer timestamp; an equal or older one changes
                    // nothing and returns the stored state.
                    if (oldValue.Timestamp >= activity.Timestamp)
                    {
                        return Task.FromResult(new UserActivityUpsertResponse(UserActivityUpsertResults.VersionOutOfSync, oldValue.ActivityState, oldValue.StateTimestamp));
                    }
                    // "$current" means keep the stored state, and an older state time also keeps
                    // it: stored (Away, 200) with incoming (Busy, 150) stays (Away, 200).
                    if (activity.ActivityState == "$current" || oldValue.StateTimestamp > activity.StateTimestamp)
                    {
                        resActivityState = oldValue.ActivityState;
                        resStateTimestamp = oldValue.StateTimestamp;
                    }
                    else if (!oldValue.ActivityState.Equals(resActivityState, StringComparison.Ordinal))
                    {
                        result |= UserActivityUpsertResults.StateChange;
                    }
                    if (!oldValue.Tcid.Equals(activity.Tcid, StringComparison.Ordinal))
                    {
                        result |= UserActivityUpsertResults.TrouterChange;
                    }
                    if (oldValue.disconnected)
                    {
                        result |= UserActivityUpsertResults.ConnectionReestablished;
                    }
                    // Compared against the state actually kept, so it is false whenever the stored
                    // state was retained.
                    stateTimestampAdvanced = resStateTimestamp > oldValue.StateTimestamp;
                }
                else
                {
                    // A "$current" update for an unknown key has no state to keep and is answered
                    // with an empty state without storing anything.
                    if (activity.ActivityState == "$current")
                    {
                        return Task.FromResult(new UserActivityUpsertResponse(UserActivityUpsertResults.None, string.Empty, 0));
                    }
                    result |= UserActivityUpsertResults.StateChange;
                }
                // Every accepted update clears the disconnected flag and takes the new trouter id
                // and timestamp.
                _activities[activity.Key] = (resActivityState, resStateTimestamp, activity.Tcid, activity.Timestamp, false);
            }

            lastSentTimestampOffset = default;
            lock(_sendings)
            {
                // A new state, a newer state time or a re-established connection drops the last
                // send time, which forces a send below.
                if (stateTimestampAdvanced || result.IsSet(UserActivityUpsertResults.StateChange) || result.IsSet(UserActivityUpsertResults.ConnectionReestablished))
                {
                    _ = _sendings.Remove(activity.Key);
                }
                else if (_sendings.TryGetValue(activity.Key, out var sendingTS))
                {
                    lastSentTimestampOffset = DateTimeOffset.FromUnixTimeMilliseconds(sendingTS);
                }
            }
            // no point in sending the activity if it is already in the DB and there was no other changes (no update), or the change is not timesensitive 
            if (lastSentTimestampOffset == null || (DateTimeOffset.UtcNow - lastSentTimestampOffset) > _configuration.ActivityServiceSnapshotPeriod)
            {
                result |= UserActivityUpsertResults.SendingDue;
            }

            return Task.FromResult(new UserActivityUpsertResponse(result, resActivityState, resStateTimestamp));
        }

        public Task<bool> TrySetDisconnected(UserActivityDisconnection disconnection)
        {
            lock (_activities)
            {
                // Only a disconnection from the same trouter, for the same state time and newer
                // than the last update, is recorded.
                if (_activities.TryGetValue(disconnection.Key, out var activity) &&
                    activity.Tcid.Equals(disconnection.Tcid, StringComparison.Ordinal) &&
                    activity.StateTimestamp == disconnection.StateTimestamp &&
                    activity.Timestamp < disconnection.Timestamp)
                {
                    _activities[disconnection.Key] = (activity.ActivityState, activity.StateTimestamp, disconnection.Tcid, disconnection.Timestamp, true);
                    // True only on the first transition to disconnected; a repeated disconnection
                    // updates the timestamp but returns false.
                    return Task.FromResult(!activity.disconnected);
                }
            }
            return Task.FromResult(false);
        }

        public Task SetLastSendingTime(UserActivityCommon activity, long timestamp)
        {
            lock (_sendings)
            {
                // The time is taken as given, in Unix milliseconds, as UpsertUserActivity reads it
                // back.
                _sendings[activity.Key] = timestamp;
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
