// Stand-in for Microsoft.R9.Extensions.Time (R9): the clock and periodic timers, over TimeProvider.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.R9.Extensions.Time
{
    /// <summary>A periodic timer: each wait ends at the next tick.</summary>
    public interface ITimer : IDisposable
    {
        ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default);
    }

    public interface IClock
    {
        DateTimeOffset UtcNow { get; }

        ITimer CreatePeriodicTimer(TimeSpan period);
    }

    /// <summary>The clock of this machine (<see cref="TimeProvider.System"/>).</summary>
    public sealed class SystemClock : IClock
    {
        public static readonly SystemClock Instance = new SystemClock();

        public DateTimeOffset UtcNow
        {
            get { return TimeProvider.System.GetUtcNow(); }
        }

        public ITimer CreatePeriodicTimer(TimeSpan period)
        {
            return new Periodic(new PeriodicTimer(period, TimeProvider.System));
        }

        private sealed class Periodic : ITimer
        {
            private readonly PeriodicTimer _timer;

            public Periodic(PeriodicTimer timer)
            {
                _timer = timer;
            }

            public ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
            {
                return _timer.WaitForNextTickAsync(cancellationToken);
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }
    }
}
