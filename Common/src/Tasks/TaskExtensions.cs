using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Diagnostics;

namespace Common.Tasks {

    /// <summary>
    /// Extension helpers over Task: background failure logging, timeouts, non-throwing outcome
    /// wrappers and completion-order streaming.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on without observing it or its exceptions.
        /// </summary>
        /// <param name="task">Task to leave running.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ContinueAsynchronouslyIgnoreExceptions(this Task task)
        {
        }

        /// <summary>
        /// Continue and log any exceptions encountered asynchronously.
        /// </summary>
        /// <param name="task">Task to wait for exceptions from.</param>
        /// <param name="logger">Logger.</param>
        /// <returns>A task that ends with the given one and never faults, so callers may drop it.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task ContinueAsynchronously(this Task task, ILogger logger, [CallerMemberName] string caller = null, [CallerLineNumber] int line = 0)
        {
            // Fast path for immediate results
            if (task.IsCanceled)
            {
                // A task already cancelled is only logged at information level and never awaited,
                // so no exception is raised here.
                logger.LogInformation("Cancelled async call from {Caller} at line {Line}", caller, line);
                return Task.CompletedTask;
            }

            // Only await and log the incomplete or failed
            if (!task.IsCompleted || task.IsFaulted)
            {
                // The async method observes its own exceptions, so failures reach the log instead
                // of going unobserved.
                return WaitAndLogExceptionsAsync(task, logger, caller, line);
            }

            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Never throws: cancellation is logged as information and every other exception as an
        /// error, so callers may discard the returned task.
        /// </summary>
        internal static async Task WaitAndLogExceptionsAsync(Task task, ILogger logger, string caller, int line)
        {
            // Awaiting rethrows only the first inner exception of a faulted task; any others in
            // its aggregate are not logged.
            try
            {
                // Honor wait
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // This comes before the general catch so that TaskCanceledException, a subclass,
                // is logged as information rather than as an error.
                logger.LogInformation("Cancelled async call from {Caller} at line {Line}", caller, line);
            }
            catch (Exception ex)
            {
                // Catching all exceptions here is what makes the fire-and-forget path
                // non-throwing.
                logger.LogError(ex, "Unhandled exception in async call from {Caller} at line {Line}", caller, line);
            }
        }

        /// <summary>
        /// Waits for all the tasks and returns those that ran to completion; faulted and cancelled
        /// ones are left out, so their exceptions are never thrown here.
        /// </summary>
        public static async Task<List<Task<T>>> WhenAllSuppressExceptions<T>(this IEnumerable<Task<T>> tasks)
        {
            List<Task<T>> all = tasks.ToList();
            try
            {
                await Task.WhenAll(all).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The failed tasks are dropped below.
            }

            return all.Where(t => t.IsCompletedSuccessfully).ToList();
        }

        /// <summary>
        /// Wait for duration and cancellation. This version never throws if cancelled.
        /// </summary>
        /// <param name="duration">time to wait other than cancellation.</param>
        /// <param name="cancel">cancellation.</param>
        /// <returns>Delay task that never throws after this on cancel.</returns>
        public static Task<bool> DelayDontThrow(
            this TimeSpan duration, CancellationToken cancel) =>
            Task.Delay(duration, cancel).ContinueWith(
                 t => !t.IsCanceled,
                 TaskContinuationOptions.ExecuteSynchronously);

        /// <summary>
        /// Enables timeout for a specified task.
        /// </summary>
        /// <typeparam name="T">Type of task result.</typeparam>
        /// <param name="task">Target task to wait on with the time out.</param>
        /// <param name="timeout">Timeout duration.</param>
        /// <param name="description">Task description.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Result of the specified task.</returns>
        public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout, string description = null, CancellationToken cancellationToken = default)
        {
            // Exactly one of the three task continuations or the delay continuation wins; the rest
            // use Try* setters so a late completion after a timeout is silently ignored.
            var tcs = new TaskCompletionSource<T>();

            // The source is disposed once the task ends; it also serves to stop the timer when
            // the task ends first.
            var cts = CreateCancellationTokenSource(cancellationToken);
            var timeoutToken = cts.Token;

            // Cancel timeout on task completion
            task.ContinueWith(
                t =>
                {
                    // Canel timeout
                    cts.Cancel();
                    cts.Dispose();

                    // Reading Result cannot block here because NotOnFaulted and NotOnCanceled
                    // restrict this to a task that ran to completion.
                    tcs.TrySetResult(t.Result);
                },
                TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            task.ContinueWith(
                t =>
                {
                    cts.Cancel();
                    cts.Dispose();

                    // Unwraps the aggregate so awaiters see the original exception type; only the
                    // first inner exception is kept.
                    tcs.TrySetException(t.Exception.InnerException);
                },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            task.ContinueWith(
                t =>
                {
                    cts.Cancel();
                    cts.Dispose();

                    // Cancellation of the wrapped task is passed through as cancellation, not as a
                    // timeout.
                    tcs.TrySetCanceled();
                },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            // Report timeout
            Task.Delay(timeout, timeoutToken).ContinueWith(
                _ => tcs.TrySetException(new TimeoutException((description ?? "Operation") + " timed out after " + timeout.TotalMilliseconds.ToString("#.00") + " ms")),
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // If the caller's token fires first, the delay is cancelled and NotOnCanceled
            // suppresses the timeout, so the result then depends only on the wrapped task.
            return tcs.Task;
        }

        /// <summary>
        /// Enables timeout for a specified task.
        /// </summary>
        /// <param name="task">Target task to wait on with the time out.</param>
        /// <param name="timeout">Timeout duration.</param>
        /// <param name="description">Task description.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Result of the specified task.</returns>
        public static Task WithTimeout(this Task task, TimeSpan timeout, string description = null, CancellationToken cancellationToken = default)
            => WithTimeout(task, timeout, () => description ?? "Operation", cancellationToken);

        /// <summary>
        /// Enables timeout for a specified task.
        /// </summary>
        /// <param name="task">Target task to wait on with the time out.</param>
        /// <param name="timeout">Timeout duration.</param>
        /// <param name="getDescription">Action that returns the task description.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Result of the specified task.</returns>
        public static Task WithTimeout(this Task task, TimeSpan timeout, Func<string> getDescription, CancellationToken cancellationToken = default)
        {
            // The bool result is unused; TaskCompletionSource<bool> only supplies a completable
            // non-generic Task.
            var tcs = new TaskCompletionSource<bool>();

            // Linked to the caller's token so cancelling it also stops the timeout from being
            // reported.
            var cts = CreateCancellationTokenSource(cancellationToken);
            var timeoutToken = cts.Token;

            // Cancel timeout on task completion
            task.ContinueWith(
                t =>
                {
                    // Stopping the delay prevents the timeout continuation from running after the
                    // task has finished.
                    cts.Cancel();
                    cts.Dispose();

                    tcs.TrySetResult(false);
                },
                TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            task.ContinueWith(
                t =>
                {
                    cts.Cancel();
                    cts.Dispose();

                    // Rethrows only the first inner exception to match what awaiting the task
                    // directly would surface.
                    tcs.TrySetException(t.Exception.InnerException);
                },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            task.ContinueWith(
                t =>
                {
                    cts.Cancel();
                    cts.Dispose();

                    // A cancelled input yields a cancelled result, distinct from the
                    // TimeoutException path.
                    tcs.TrySetCanceled();
                },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            // Report timeout
            Task.Delay(timeout, timeoutToken).ContinueWith(
                _ => tcs.TrySetException(new TimeoutException(getDescription() + " timed out after " + timeout.TotalMilliseconds.ToString("#.00") + " ms")),
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // getDescription is invoked only if the timeout actually fires, so building the text
            // costs nothing on success.
            return tcs.Task;
        }

        /// <summary>
        /// Waits for task to complete for the specified time and returns result rather than throwing.
        /// </summary>
        /// <param name="task">Target task to wait on with the time out.</param>
        /// <param name="timeout">Timeout duration.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Result of the specified task.</returns>
        public static async Task<TimeoutableAsyncCallResult> WithTimeoutNoThrow(this Task task, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Fast path for immediate results
            if (task.IsCompleted)
                return task.IsFaulted ? TimeoutableAsyncCallResult.Failed : TimeoutableAsyncCallResult.Ok;

            // Slow path on timeout
            var cts = CreateCancellationTokenSource(cancellationToken);
            // A cancelled input task counts as Ok here, since only IsFaulted maps to Failed.
            try
            {
                // If the caller's token fires, the delay completes first and the result is
                // reported as TimedOut, not as cancellation.
                if (await Task.WhenAny(task, Task.Delay(timeout, cts.Token)).ConfigureAwait(false) != task)
                    return TimeoutableAsyncCallResult.TimedOut;

                // Cancels the pending delay so its timer is released before disposal.
                cts.Cancel();
            }
            finally
            {
                // cts is never null here; the null check has no effect.
                cts?.Dispose();
            }

            // The task is never awaited, so its exception stays on it for the caller to observe.
            return task.IsFaulted ? TimeoutableAsyncCallResult.Failed : TimeoutableAsyncCallResult.Ok;
        }

        /// <summary>
        /// Creates a new linked token source if the token is cancellable.
        /// </summary>
        /// <param name="cancellationToken">Parent token.</param>
        /// <returns></returns>
        private static CancellationTokenSource CreateCancellationTokenSource(CancellationToken cancellationToken)
            => !cancellationToken.CanBeCanceled ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        /// <summary>
        /// Contains Task execution result that never throws.
        /// </summary>
        public struct CancellableAsyncCallResult<T>
        {
            /// <summary>
            /// Task execution status.
            /// </summary>
            public CancellableAsyncCallResult Status;

            /// <summary>
            /// Task result.
            /// </summary>
            public T Result;

            /// <summary>
            /// Task exception if faulted.
            /// </summary>
            public Exception Exception;
        }

        /// <summary>
        /// Turn a try into a task that can be CancellableAyncCallResult Cancelled, Exception or produce the result.
        /// </summary>
        /// <typeparam name="T">Task result type.</typeparam>
        /// <param name="task">Task with possibility to fail result.</param>
        /// <returns>Wrapped result that never throws when queried/awaited.</returns>
        public static Task<CancellableAsyncCallResult<T>> NonThrowingAwaitAsync<T>(this Task<T> task)
        {
            // Use safe callback-only interface
            var tcs = new TaskCompletionSource<CancellableAsyncCallResult<T>>();

            // Three mutually exclusive continuations map each final state to a result value, so
            // the returned task always runs to completion and never faults or cancels.
            task
                .ContinueWith(t => {
                        // Success
                        var r = new CancellableAsyncCallResult<T>() { Status = CancellableAsyncCallResult.Ok, Result = t.Result };
                        // Result is safe to read because this branch runs only on successful
                        // completion.
                        tcs.TrySetResult(r);
                    },
                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            task
                .ContinueWith(t =>
                    {
                        // Cancellation
                        var r = new CancellableAsyncCallResult<T>() { Status = CancellableAsyncCallResult.Cancelled };
                        // A cancelled input leaves Result and Exception at their defaults.
                        tcs.TrySetResult(r);
                    },
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            task
                .ContinueWith(t =>
                {
                    // Failure
                    var r = new CancellableAsyncCallResult<T>() { Status = CancellableAsyncCallResult.Exception, Exception = t.Exception.InnerException };
                    // Only the first inner exception is kept; others in the aggregate are dropped.
                    tcs.TrySetResult(r);
                },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // Completion happens synchronously on the thread that finishes the input task.
            return tcs.Task;
        }

        /// <summary>
        /// Convert a sequence of tasks to a async sequence that completes as each of the task completes.
        /// </summary>
        /// <typeparam name="T">Task result type.</typeparam>
        /// <param name="inputTasks">Input completions.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="cancellationToken">Cancellation for completing miss match. Invoker is obliged to complete all inputTasks async.</param>
        /// <returns>Completed results as they complete.</returns>
        public static async IAsyncEnumerable<Task<T>> AsAsyncStream<T>(this IReadOnlyCollection<Task<T>> inputTasks, ILogger logger, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Arguments are checked on the first MoveNextAsync, not at call time, because this is
            // an async iterator.
            Throws.IfNull(inputTasks, nameof(inputTasks));
            Throws.IfNull(logger, nameof(logger));

            // An empty collection ends the stream before any cancellation check.
            if (inputTasks.Count == 0) yield break;
            cancellationToken.ThrowIfCancellationRequested();

            // Create task for each task for signaling as it completes
            var completions = new TaskCompletionSource<Task<T>>[inputTasks.Count];
            // One slot per input; the slot index is the completion order, not the input position.
            for (int i = 0; i < inputTasks.Count; i++)
            {
                completions[i] = new TaskCompletionSource<Task<T>>();
            }

            // Connect to completed inputTasks signal the completitions
            var completedIndex = -1;
            // Count and enumeration must agree; a collection that changes size would leave slots
            // unfilled or overflow the array.
            foreach (var task in inputTasks)
            {
                // Interlocked.Increment hands each finishing task a unique slot from 0 upward, so
                // the first to finish fills slot 0 even when tasks finish concurrently.
                task.ContinueWith(
                    completedTask =>
                    {
                        // Signal the completion
                        completions[Interlocked.Increment(ref completedIndex)].SetResult(completedTask);
                    },
                    TaskContinuationOptions.ExecuteSynchronously).ContinueAsynchronously(logger);
            }

            // Yield on completition of each task waiting with cancellation
            for (int i = 0; i < inputTasks.Count; i++)
            {
                // Cancellation is only checked between items; an await already pending on a slot
                // is not interrupted by the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Yields the completed task itself, so faults and cancellations reach the consumer
                // only when it awaits or inspects it.
                var completed = await completions[i].Task.ConfigureAwait(false);

                // The guard avoids boxing the index and status when debug logging is off.
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("Completed task {I}: {Status}", i, completed.Status);

                // Items come out in finishing order, e.g. inputs finishing as B, A, C are yielded
                // as B, A, C.
                yield return completed;
            }
        }

        /// <summary>
        ///     Starts a task that waits for the task to complete while honoring a timeout and cancellation token.
        /// </summary>
        /// <typeparam name="TResult">Type of the task result.</typeparam>
        /// <param name="task">Task to wait for completion.</param>
        /// <param name="timeout">Timeout for waiting for the completion of the task.</param>
        /// <param name="cancellationToken">Cancellation token for waiting for the task completion.</param>
        /// <returns>waitable task with the timeout and cancellation.</returns>
        public static async Task<TResult> WithTimeout<TResult>(this Task<TResult> task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The overload without a description is chosen when a token is passed positionally,
            // and it throws a generic timeout message.
            Throws.IfNull(task, nameof(task));

            // Timeout with cancellation will take priority.
            var timeoutCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // When the caller's token fires, the delay ends first and ThrowIfCancellationRequested
            // turns it into OperationCanceledException instead of a timeout.
            try
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)).ConfigureAwait(false) != task)
                {
                    // Timed out.
                    cancellationToken.ThrowIfCancellationRequested();

                    // operation timeout.
                    throw new TimeoutException("The operation has timed out.");
                }

                // Stops the delay's timer once the task has won.
                timeoutCancellationTokenSource.Cancel();
                // Awaiting rethrows the task's own exception or cancellation unchanged.
                return await task.ConfigureAwait(false);
            }
            finally
            {
                // The source is always non-null; disposing releases the link to the caller's
                // token.
                timeoutCancellationTokenSource?.Dispose();
            }
        }
    }

    /// <summary>
    /// Completed, TimedOut or Failed task result.
    /// </summary>
    public enum TimeoutableAsyncCallResult
    {
        /// <summary>
        /// Task completed within timeout.
        /// </summary>
        Ok,

        /// <summary>
        /// Timeout reached first.
        /// </summary>
        TimedOut,

        /// <summary>
        /// Task died before timeout.
        /// </summary>
        Failed
    }

    /// <summary>
    /// Task execution result.
    /// 
    /// Since we didn't include timeout, we can't include TimedOut here.
    /// </summary>
    public enum CancellableAsyncCallResult
    {
        /// <summary>
        /// Task completed.
        /// </summary>
        Ok,

        /// <summary>
        /// Task cancelled.
        /// </summary>
        Cancelled,

        /// <summary>
        /// Task died.
        /// </summary>
        Exception
    }
}
