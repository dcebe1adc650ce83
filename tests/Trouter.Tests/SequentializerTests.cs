using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Awaiting;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>A socket's actions run one at a time, in the order they came, and an async action holds the queue until it ends.</summary>
    public sealed class SequentializerTests
    {
        private readonly Sequentializer _sequentializer = new Sequentializer();

        [Fact]
        public async Task AsyncAction_HoldsLaterActions_WhichThenRunInOrder()
        {
            var gate = new TaskCompletionSource();
            var order = new ConcurrentQueue<int>();
            Task first = _sequentializer.RunActionAsync(async () =>
            {
                await gate.Task;
                order.Enqueue(0);
            });
            Task[] later = Enumerable.Range(1, 20).Select(i => _sequentializer.RunAction(() => order.Enqueue(i))).ToArray();
            Task laterAsync = _sequentializer.RunActionAsync(async () =>
            {
                await Task.Yield();
                order.Enqueue(21);
            });

            await Task.Delay(50);
            Assert.Empty(order);

            gate.SetResult();
            await Task.WhenAll(later.Append(first).Append(laterAsync)).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(Enumerable.Range(0, 22), order);
        }

        [Fact]
        public async Task ConcurrentActions_NeverOverlap_AndAFailureStopsOnlyItsOwnAction()
        {
            int running = 0, overlaps = 0, done = 0;
            var tasks = new List<Task>();
            Parallel.For(0, 200, i =>
            {
                Task task = _sequentializer.RunAction(() =>
                {
                    if (Interlocked.Increment(ref running) > 1)
                    {
                        Interlocked.Increment(ref overlaps);
                    }
                    Thread.SpinWait(200);
                    Interlocked.Decrement(ref running);
                    Interlocked.Increment(ref done);
                    if (i == 100)
                    {
                        throw new InvalidOperationException("action 100");
                    }
                });
                lock (tasks)
                {
                    tasks.Add(task);
                }
            });

            await Wait.Until(() => done == 200);
            Assert.Equal(0, overlaps);
            Assert.Single(tasks, t => t.IsFaulted);
            Assert.Equal("action 100", tasks.Single(t => t.IsFaulted).Exception.InnerException.Message);
        }
    }
}
