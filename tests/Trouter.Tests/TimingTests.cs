using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Common.RateLimiter;
using Common.Timeouts;
using Xunit;

namespace Trouter.Tests
{
    /// <summary>The shared timers that time out polls, accepts and sends, and the throttles of the socket scans.</summary>
    public sealed class TimingTests
    {
        [Fact]
        public async Task MassTimer_FiresEachItemAfterItsDelay_InTimeOrder_UnlessCancelled()
        {
            var fired = new ConcurrentQueue<(string item, TimeSpan at)>();
            var clock = Stopwatch.StartNew();
            using var timer = new MassTimer<string>(item => fired.Enqueue((item, clock.Elapsed)));

            timer.Schedule("300", 300);
            timer.Schedule("100", TimeSpan.FromMilliseconds(100));
            long cancelled = timer.Schedule("200", 200);
            timer.Schedule("150", 150);
            Assert.True(timer.Cancel(cancelled));

            await Wait.Until(() => fired.Count == 3);
            await Task.Delay(100);
            Assert.Equal(new[] { "100", "150", "300" }, fired.Select(f => f.item));
            Assert.All(fired, f => Assert.True(f.at >= TimeSpan.FromMilliseconds(int.Parse(f.item)), f.item + " fired at " + f.at));
            Assert.False(timer.Cancel(cancelled));
        }

        [Fact]
        public async Task ExecutionThrottler_SpacesRunsByTheRateAndTheMinimumTime()
        {
            var byRate = new ExecutionThrottler { MaxRatePerSecond = 20 };
            var byTime = new ExecutionThrottler { MinTimeBetweenRuns = TimeSpan.FromMilliseconds(80), MaxRatePerSecond = 1000 };
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < 5; i++)
            {
                Assert.True(await byRate.DelayNext(CancellationToken.None));
            }
            TimeSpan rateTook = clock.Elapsed;
            clock.Restart();
            for (int i = 0; i < 4; i++)
            {
                Assert.True(await byTime.DelayNext(CancellationToken.None));
            }

            Assert.InRange(rateTook.TotalMilliseconds, 195, 1000);
            Assert.InRange(clock.Elapsed.TotalMilliseconds, 235, 1000);
        }

        [Fact]
        public async Task ExecutionThrottler_CancelledWait_SaysNotToRun()
        {
            var throttler = new ExecutionThrottler { MinTimeBetweenRuns = TimeSpan.FromSeconds(30) };
            using var cancel = new CancellationTokenSource(50);

            Assert.True(await throttler.DelayNext(cancel.Token));
            Assert.False(await throttler.DelayNext(cancel.Token).WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task TimeSliceRateLimiter_AllowsTheLimitPerSlice_ThenANewSliceStarts()
        {
            var limiter = new TimeSliceRateLimiter(TimeSpan.FromMilliseconds(200), 3);

            Assert.Equal(new[] { true, true, true, false }, new[] { limiter.IsAllowedSingle(), limiter.IsAllowedSingle(), limiter.IsAllowedSingle(), limiter.IsAllowedSingle() });
            await Task.Delay(220);
            Assert.True(limiter.IsAllowedSingle());
        }
    }
}
