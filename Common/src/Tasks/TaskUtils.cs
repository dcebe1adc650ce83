/*
 * Helpers that wait a time span with Task.Delay, then return a value, throw, or run a delegate,
 * without resuming on the captured context.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Common.Tasks {
    public static class TaskUtils {
        public static async Task<T> ReturnAfterDelay<T>(T result, TimeSpan duration) {
            await Task.Delay(duration).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// The exception is thrown inside the async method, so the caller gets a task that faults
        /// after the delay rather than an immediate throw.
        /// </summary>
        public static async Task<T> ThrowAfterDelay<T>(Exception exception, TimeSpan delay) {
            await Task.Delay(delay).ConfigureAwait(false);
            throw exception;
        }

        /// <summary>
        /// func runs only after the delay; if it throws, the returned task faults with that
        /// exception.
        /// </summary>
        public static async Task<T> RunAfterDelay<T>(Func<T> func, TimeSpan delay) {
            await Task.Delay(delay).ConfigureAwait(false);
            return func();
        }

        public static async Task RunAfterDelay(Action func, TimeSpan delay) {
            await Task.Delay(delay).ConfigureAwait(false);
            func();
        }
    }
}
