#nullable enable
namespace Common.Util
{
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Channels;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A data structure that acts like a queue with unique values and allows to await until an item is added to queue
    /// </summary>
    public class UniqueQueue<T>
    {
        private readonly Channel<T> _channel;
        private readonly ConcurrentDictionary<T, bool> _processedValues = new ConcurrentDictionary<T, bool>();

        /// <summary>
        /// Initializes a new instance of the <see cref="UniqueQueue{T}"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        public UniqueQueue(UnboundedChannelOptions options)
        {
            _channel = Channel.CreateUnbounded<T>(options);
        }

        /// <summary>
        /// Sends the item to queue.
        /// If an equal item has already been sent, does nothing.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if item was added to queue, false otherwise (an equal value has already been sent - see <see cref="object.Equals(object)"/> for more details).</returns>
        public bool Send(T value)
        {
            // An item is remembered for good once sent: it is never removed, even after it has
            // been received, so it can never be queued again and the set keeps growing.
            if (!_processedValues.TryAdd(value, true))
            {
                return false;
            }

            // Returns false if the writer is already completed; the value still stays in the set,
            // so later sends of it are refused as duplicates too.
            return _channel.Writer.TryWrite(value);
        }

        /// <summary>
        /// Receives an item from queue.
        /// If the queue is empty, awaits until item is added.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        /// <returns>Item from queue.</returns>
        public Task<T> ReceiveAsync(CancellationToken token)
        {
            // Throws ChannelClosedException once completed and drained, or rethrows the error
            // passed to Fail.
            return _channel.Reader.ReadAsync(token).AsTask();
        }

        /// <summary>
        /// Completes this instance.
        /// </summary>
        public void Complete()
        {
            _channel.Writer.Complete();
        }

        /// <summary>
        /// Fails awaiting of data.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public void Fail(Exception? ex)
        {
            _channel.Writer.Complete(ex);
            // Reading Exception marks the completion task's fault as observed, so it is not
            // reported as unobserved when the task is finalized.
            _ = _channel.Reader.Completion.Exception;   // dirty fix for possibly unobserved exception
        }

        public bool IsCompleted => _channel.Reader.Completion.IsCompleted;

        /// <summary>
        /// Counts every distinct value ever sent, not the items still waiting in the queue.
        /// </summary>
        public int Count => _processedValues.Count;
    }
}
