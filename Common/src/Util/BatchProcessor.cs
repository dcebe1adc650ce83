#nullable enable
namespace Common.Util
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Channels;
    using System;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// A class that allows processing items in batches.
    /// Call the SendAsync method to send-and-queue an item for processing. The actual processing will be handled in a background thread synchronously in batches.
    /// Since there is always only one processing batch, this class is not suitable for high-throughput processing.
    /// </summary>
    public sealed class BatchProcessor<T> : IDisposable
    {
        private readonly ILogger _logger;
        private readonly Channel<T> _channel;
        private readonly Func<IList<T>, Task> _action;
        private readonly Task _processingTask;
        private readonly int _maxItemsPerCall;

        /// <summary>
        /// Initializes a new instance of the <see cref="BatchProcessor{T}" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="maxQueueSize">Maximum queue size (items awaiting processing). The parent's thread calling SendAsync will be blocked if queue size is exceeded.</param>
        /// <param name="maxItemsPerCall">The maximum number of items per call.</param>
        /// <param name="action">The action.</param>
        public BatchProcessor(ILogger logger, int maxQueueSize, int maxItemsPerCall, Func<IList<T>, Task> action)
        {
            this._logger = logger;
            // Wait mode makes writers wait while maxQueueSize items are pending; SingleReader
            // matches the one processing loop started below.
            this._channel = Channel.CreateBounded<T>(new BoundedChannelOptions(maxQueueSize)
            {
                AllowSynchronousContinuations = false,
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
            });
            this._action = action;
            this._maxItemsPerCall = maxItemsPerCall;
            // Processing starts inside the constructor, so items sent right after construction are
            // picked up without any further call.
            this._processingTask = this.ProcessingQueueAsync();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Completing the writer lets the loop drain the items already queued and then exit,
            // and Wait blocks the caller until the last batch has run.
            this._channel.Writer.Complete();
            this._processingTask.Wait();
        }

        /// <summary>
        /// Sends the item to the processor.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="token">The cancellation token</param>
        /// <returns> True if item was enqueued, false if this instance was disposed. </returns>
        /// <remarks> The method may return after some time if queue is full. </remarks>
        public async Task<bool> SendAsync(T item, CancellationToken token)
        {
            try
            {
                // Will block if queue size is exceeded, won't block if this instance is disposed
                await this._channel.Writer.WriteAsync(item, token).ConfigureAwait(continueOnCapturedContext: false);
                return true;
            }
            catch (ChannelClosedException)
            {
                // Possible if this instance is disposed
                return false;
            }
        }

        /// <summary>
        /// Runs batches one at a time, so the action is never called concurrently with itself.
        /// </summary>
        private async Task ProcessingQueueAsync()
        {
            this._logger.LogInformation("Start processing queue");
            while (true)
            {
                List<T> items;
                try
                {
                    // Block until the first item is available
                    items = await this.ReceiveBatchAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (ChannelClosedException)
                {
                    // This instance is disposed
                    break;
                }

                try
                {
                    await this._action(items).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    // A failing batch is logged and dropped; its items are not retried and the
                    // loop continues with the next batch.
                    this._logger.LogError($"Unexpected exception while processing {items.Count} items - {ex}");
                }
            }
            this._logger.LogInformation("Finish processing queue");
        }

        /// <summary>
        /// Waits for at least one item, then takes whatever is already queued without waiting, up
        /// to _maxItemsPerCall. With a limit of 10 and 25 items queued, the batch holds 10.
        /// </summary>
        private async Task<List<T>> ReceiveBatchAsync()
        {
            var list = new List<T>();
            // Throws ChannelClosedException only once the writer is complete and the queue is
            // empty, which is how the loop knows to stop.
            var item = await this._channel.Reader.ReadAsync().ConfigureAwait(continueOnCapturedContext: false);
            do
            {
                list.Add(item);
            } while (list.Count < this._maxItemsPerCall && this._channel.Reader.TryRead(out item));
            return list;
        }
    }
}
