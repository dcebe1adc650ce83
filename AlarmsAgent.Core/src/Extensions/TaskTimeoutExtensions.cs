namespace AlarmsAgent.Core.Extensions
{
    #region using directives

    using System;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion using directives

    static class TaskTimeoutExtensions
    {
        /// <summary>
        /// Returns a proxy task that completes with the source task's outcome, or faults with
        /// TimeoutException once millisecondsTimeout elapses. The source task is not cancelled and
        /// keeps running.
        /// </summary>
        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout)
        {
            // short-circuit #1: infinite timeout or task already completed
            if (task.IsCompleted || (millisecondsTimeout == System.Threading.Timeout.Infinite))
            {
                // either the task has already completed or timeout will never occur
                // -> no proxy necessary
                return task;
            }

            // turn proxy into TaskCompletionSource<TResult>
            TaskCompletionSource<TResult> proxy = new TaskCompletionSource<TResult>();

            // short-circuit #2: zero timeout
            if (millisecondsTimeout == 0)
            {
                // timeout immediately
                proxy.SetException(new TimeoutException());
                // A timeout of zero faults at once, even when the task would finish soon.
                return proxy.Task;
            }

            // set up a timer to complete after the specified timeout period
            var timer = new Timer(state =>
            {
                // recover your state information
                var completion = (TaskCompletionSource<TResult>)state;

                // fault the proxy
                completion.TrySetException(new TimeoutException(string.Format("Task timeout after configured {0} ms", millisecondsTimeout)));
            }, proxy, millisecondsTimeout, System.Threading.Timeout.Infinite);

            // wire up the logic for what happens when source task completes
            task.ContinueWith(
                (antecedent, state) =>
                {
                    // recover our state data
                    var tuple = (Tuple<Timer, TaskCompletionSource<TResult>>)state;

                    // cancel the Timer
                    tuple.Item1.Dispose();

                    // marshal results to proxy
                    MarshalTaskResults(antecedent, tuple.Item2);
                },
                Tuple.Create(timer, proxy),
                CancellationToken.None,
                 TaskContinuationOptions.ExecuteSynchronously,
                 TaskScheduler.Default);

            // Whichever of the timer or the continuation completes the proxy first wins, because
            // both use TrySet methods.
            return proxy.Task;
        }

        /// <summary>
        /// Non-generic overload. It uses a bool proxy whose result is discarded.
        /// </summary>
        public static Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            // short-circuit #1: infinite timeout or task already completed
            if (task.IsCompleted || (millisecondsTimeout == System.Threading.Timeout.Infinite))
            {
                // either the task has already completed or timeout will never occur
                // -> no proxy necessary
                return task;
            }

            // turn proxy into TaskCompletionSource<bool>
            TaskCompletionSource<bool> proxy = new TaskCompletionSource<bool>();

            // short-circuit #2: zero timeout
            if (millisecondsTimeout == 0)
            {
                // timeout immediately
                proxy.SetException(new TimeoutException());
                // A timeout of zero faults immediately.
                return proxy.Task;
            }

            // set up a timer to complete after the specified timeout period
            var timer = new Timer(state =>
            {
                // recover your state information
                var completion = (TaskCompletionSource<bool>)state;

                // fault the proxy
                completion.TrySetException(new TimeoutException(string.Format("Task timeout after configured {0} ms", millisecondsTimeout)));
            }, proxy, millisecondsTimeout, System.Threading.Timeout.Infinite);

            // wire up the logic for what happens when source task completes
            task.ContinueWith(
                (antecedent, state) =>
                {
                    // recover our state data
                    var tuple = (Tuple<Timer, TaskCompletionSource<bool>>)state;

                    // cancel the Timer
                    tuple.Item1.Dispose();

                    // marshal results to proxy
                    MarshalTaskResults(antecedent, tuple.Item2);
                },
                Tuple.Create(timer, proxy),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

            // Returned as a plain Task, so the bool result stays hidden.
            return proxy.Task;
        }

        /// <summary>
        /// Copies a finished task's state onto the proxy. All inner exceptions are kept rather than
        /// the AggregateException wrapper.
        /// </summary>
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception.InnerExceptions);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    // A non-generic source yields default(TResult).
                    Task<TResult> castedSource = source as Task<TResult>;
                    proxy.TrySetResult(
                        castedSource == null
                        ? default(TResult) // source is a Task
                        : castedSource.Result); // source is a Task<TResult>
                    break;
                default:
                    // Reached only if called before the source task has finished.
                    throw new InvalidOperationException("The task was not completed.");
            }
        }
    }
}
