using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using Common.Timeouts;

using SocketIO.Sockets;


namespace TrouterLibrary.Trouter.Services
{
    public class MessageStorePeriodicItem
    {
        public ISocket Socket { get; set; }

        public string ConnectionId { get; set; }

        public int Rerun { get; set; }
    }

    public class MessageStoreTimer
    {
        static readonly TimeSpan[] _delays = new [] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) };

        readonly ILogger _logger;
        readonly IMessageStoreProcessor _processor;
        readonly MassTimer<MessageStorePeriodicItem> _timer;

        readonly ConcurrentDictionary<string,long> _mapping = new ConcurrentDictionary<string, long>();

        public MessageStoreTimer(IMessageStoreProcessor processor, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("MStoreTimer");
            _processor = processor;

            _timer = new MassTimer<MessageStorePeriodicItem>(x => { ProcessAsync(x); });
        }

        public async Task StartProcessAsyncAndScheduleNRetries(ISocket s, string connectionId)
        {
            bool scheduleNextMsgProcessIteration = await _processor.ProcessAsync(connectionId, 0).ConfigureAwait(false);

            if (!await _processor.ProcessDroppedIndicatorsAsync(s, connectionId).ConfigureAwait(false) || scheduleNextMsgProcessIteration)
            {
                ScheduleRetries(s, connectionId);
            }
        }

        async Task ProcessAsync(MessageStorePeriodicItem item)
        {
            _logger.LogDebug("Processing connection {item.ConnectionId}, rerun {item.Rerun}", item.ConnectionId, item.Rerun);
            bool scheduleNextMsgProcessIteration = await _processor.ProcessAsync(item.ConnectionId, item.Rerun+1).ConfigureAwait(false);

            if (!await _processor.ProcessDroppedIndicatorsAsync(item.Socket, item.ConnectionId).ConfigureAwait(false) || scheduleNextMsgProcessIteration)
            {
                await TryScheduleRerun(item).ConfigureAwait(false);
            }
        }

        async Task TryScheduleRerun(MessageStorePeriodicItem item)
        {
            if (_mapping.TryRemove(item.ConnectionId, out _))
            {
                if (++item.Rerun < _delays.Length)
                {
                    _logger.LogDebug("Reschedule retries for connection {item.ConnectionId}, rerun {item.Rerun}", item.ConnectionId, item.Rerun);
                    long id = _timer.Schedule(item, _delays[item.Rerun]);
                    _mapping.TryAdd(item.ConnectionId, id);
                    return;
                }
            }
            _logger.LogDebug("Finished retries for connection {item.ConnectionId}, rerun {item.Rerun}", item.ConnectionId, item.Rerun);
            await _processor.ClearQueueObservationFlagsAsync(item.ConnectionId).ConfigureAwait(false);
        }

        void ScheduleRetries(ISocket socket, string connectionId)
        {
            _logger.LogDebug("Schedule retries for connection {connectionId}", connectionId);
            var id = _timer.Schedule(new MessageStorePeriodicItem
            {
                Socket = socket,
                ConnectionId = connectionId
            }, _delays[0]);

            // A new start replaces the retries still held for the connection, so cancel stops the
            // live timer.
            _mapping.AddOrUpdate(connectionId, id, (_, replacedId) =>
            {
                _timer.Cancel(replacedId);
                return id;
            });
        }

        public async Task CancelRetriesAndClearObservationFlags(string connectionId)
        {
            _logger.LogDebug("Cancel retries and clear observation flags for connection {connectionId}", connectionId);
            if (_mapping.TryRemove(connectionId, out long id))
            {
                _timer.Cancel(id);
                await _processor.ClearQueueObservationFlagsAsync(connectionId).ConfigureAwait(false);
            }
        }
    }
}
