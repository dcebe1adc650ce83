/*
 * Runs actions one at a time in arrival order, using a shared integer flag as the lock that says
 * an action is running. A caller that finds the flag free and the queue empty runs its action
 * inline on its own thread. Otherwise the action goes into a concurrent queue that Process drains,
 * one item per flag acquisition. Async actions keep the flag until their returned task finishes,
 * so later actions wait for the whole operation. After an inline run, ProcessNext clears the flag
 * and starts Process so items queued meanwhile are picked up, and optional event callbacks report
 * enqueue, wait, start and duration.
 */
using System;
using Common.Sys;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Common.Tasks;
using Common.Tracking;
using SysEnvironment = Common.Sys.Environment;

namespace Common.Awaiting
{
    public sealed class Sequentializer
    {
        private readonly ConcurrentQueue<SequencedAction> _queue = new ConcurrentQueue<SequencedAction>();
        
#pragma warning disable CA2008 // Do not create tasks without passing a TaskScheduler
        /// <summary>
        /// Returned by RunAction when an inline action completes without throwing.
        /// </summary>
        private static readonly Task _doneTask = Task.CompletedTask;
#pragma warning restore CA2008 // Do not create tasks without passing a TaskScheduler

        // Condition for starting the queued works
        private Task _detainedTask;
        /// <summary>
        /// Together with the task and method fields, this is filled by the wrapper that
        /// RunActionAsync queues and is read in the same Process pass that ran it, which then
        /// resets all three to null; all three are touched only while the flag is held.
        /// </summary>
        private TaskCompletionSource<int> _detainedPromise;
        private MethodInfo _detainedMethod;
        /// <summary>
        /// 0 means free and 1 means an action is running, including an awaited async task; it is
        /// taken with Interlocked.Exchange and released with Volatile.Write.
        /// </summary>
        private int _semaphore;

        public ISequentializerEvents EventsHandler { get; set; }

        /// Enqueue an action for expecting action to finish quickly
        private Task EnqueueAction(Action a, bool delayedAsync, RequestDetails details = null)
        {
            // IsDetainer marks the wrapper queued by RunActionAsync, whose real work is the task
            // it stores in the detained fields.
            var sa = new SequencedAction
            {
                Action = a,
                Promise = new TaskCompletionSource<int>(),
                IsDetainer = delayedAsync,
                EnqueuedTime = SysEnvironment.TickCount64,
                RequestDetails = details
            };

            _queue.Enqueue(sa);
            // Starts a drain in case nothing is running; if another runner holds the flag, this
            // Process returns at once and the item is dequeued later.
            Process().ContinueAsynchronouslyIgnoreExceptions();

            return sa.Promise.Task;
        }

        public Task RunAction<TState>(Action<TState> action, TState state)
        {
            // The state is captured in a closure, so the method reported to the event handler is
            // the closure's, not the caller's action.
            return RunAction(() => { action(state); }, null);
        }

        /// <summary>
        /// Run an action in queue if queue is empty and execute action directly. Enqueue for later otherwise.
        /// The action is not detained hence caller MUST NOT wait for the returned task. 
        /// </summary>
        public Task RunAction(Action action, RequestDetails timing = null)
        {
            ISequentializerEvents ev = EventsHandler;
            // If the flag was already set, something is running and the action must be queued.
            if (Interlocked.Exchange(ref _semaphore, 1) == 0)
            {
                // only start when queue is empty
                if (_queue.IsEmpty)
                {
                    // With the flag held and nothing queued ahead, running inline keeps arrival
                    // order.
                    Calling(ev, action.Method, true, timing);
                    ulong executedTime = SysEnvironment.TickCount64;
                    try
                    {
                        action();
                        return _doneTask;
                    }
                    catch (Exception exc)
                    {
                        // Always complete with exception in the returned task rather than throwing exception
                        return Task.FromException(exc);
                    }
                    finally
                    {
                        // Runs whether or not the action threw, after the returned task has been
                        // chosen.
                        CallEnded(ev, action.Method, SysEnvironment.TickCount64 - executedTime, timing);
                        // Releases the flag and drains anything that was queued while the action
                        // ran.
                        ProcessNext();
                    }
                }

                // Items are waiting, so the flag is given back and this action is queued behind
                // them, keeping their place.
                Volatile.Write(ref _semaphore, 0);
            }

            Enqueuing(ev, action.Method, timing);
            return EnqueueAction(action, false, timing);
        }

        /// <summary>
        /// If queue is empty directly execute the action and return its result. Otherwise wait in queue then start executing. 
        /// When an action returns task, delay other works until the returned task is completed.
        /// If the action fails to run, it returns a Task with return the exception thrown during run.
        /// </summary>
        public Task RunActionAsync(Func<Task> action, RequestDetails details = null)
        {
            var ev = EventsHandler;
            if (Interlocked.Exchange(ref _semaphore, 1) == 0)
            {
                // only start when queue is empty
                if (_queue.IsEmpty)
                {
                    Calling(ev, action.Method, true, details);
                    var executedTime = SysEnvironment.TickCount64;
                    Task t;
                    try
                    {
                        // A synchronous throw becomes a faulted task, so the caller and the
                        // continuations below handle both kinds of failure the same way.
                        t = action();
                    }
                    catch (Exception e)
                    {
                        t = Task.FromException(e);
                    }

                    var t2 = t;
                    if (ev != null)
                    {
                        t2 = t2.ContinueWith(_ =>
                        {
                            CallEnded(ev, action.Method, SysEnvironment.TickCount64 - executedTime, details);
                        }, TaskContinuationOptions.ExecuteSynchronously);
                    }

                    // The flag stays held until the task and the timing callback have finished,
                    // which makes later actions wait for async work; the caller gets the original
                    // task t, not this continuation chain.
                    t2 = t2.ContinueWith(ProcessNext, TaskContinuationOptions.ExecuteSynchronously);

                    return t;
                }

                Volatile.Write(ref _semaphore, 0);
            }

            Enqueuing(ev, action.Method, details);
            var promise = new TaskCompletionSource<int>();
            // On the queued path the wrapper only starts the async action and records its task,
            // and Process awaits that task before releasing the flag.
            EnqueueAction(() =>
            {
                _detainedMethod = action.Method;
                _detainedPromise = promise;
                _detainedTask = action();
            }, true, details);

            // Returns promise rather than the queue entry's task, so the caller sees the async
            // action finish, not merely start.
            return promise.Task;
        }

        private async Task Process()
        {
            // The loop exits when the queue is empty or when another runner holds the flag.
            while (!_queue.IsEmpty)
            {
                if (Interlocked.Exchange(ref _semaphore, 1) == 0)
                {
                    var ev = EventsHandler;
                    if (_queue.TryDequeue(out var sa))
                    {
                        // Detainer entries report their wait and start after the wrapper runs,
                        // because the real method is known only once it has set _detainedMethod.
                        if (!sa.IsDetainer)
                        {
                            Dequeued(ev, sa.Action.Method, SysEnvironment.TickCount64 - sa.EnqueuedTime, sa.RequestDetails);
                            Calling(ev, sa.Action.Method, false, sa.RequestDetails);
                        }

                        var executedTime = SysEnvironment.TickCount64;
                        // This loop extends the time before the queue starts again. 
                        // Sync, Async and Detained Async actions all wait here.
                        try
                        {
                            // For a detainer this only starts the async action, so its entry
                            // promise tracks just that start.
                            sa.Action();
                            sa.Promise.SetResult(0);
                        }
                        catch (Exception exc)
                        {
                            sa.Promise.SetException(exc);
                        }

                        if (!sa.IsDetainer)
                        {
                            CallEnded(ev, sa.Action.Method, SysEnvironment.TickCount64 - executedTime, sa.RequestDetails);
                        }

                        // Waits further for detained tasks like async task. Non detained actions won't get here.
                        if (sa.IsDetainer)
                        {
                            Dequeued(ev, _detainedMethod, SysEnvironment.TickCount64 - sa.EnqueuedTime, sa.RequestDetails);
                            Calling(ev, _detainedMethod, false, sa.RequestDetails);
                            executedTime = SysEnvironment.TickCount64;
                            try
                            {
                                // The wrapper faulted because the async action threw before
                                // returning a task, so there is nothing to await and the exception
                                // goes straight to the caller's promise.
                                if (sa.Promise.Task.IsFaulted)
                                {
                                    _detainedPromise.SetException(sa.Promise.Task.Exception.InnerException);
                                }
                                else
                                {
                                    // ConfigureAwait(true) might run ProcessNext on another thread
                                    // If SequencedAction.Action is async that means sync code
                                    // after was blocked until action complete (queueing still works however).
                                    await _detainedTask.ConfigureAwait(false);
                                    // Reached only after the async work has finished; the flag is
                                    // still held, so no other queued item ran meanwhile.
                                    _detainedPromise.SetResult(0);
                                }
                            }
                            catch (Exception exc)
                            {
                                _detainedPromise.SetException(exc);
                            }

                            CallEnded(ev, _detainedMethod, SysEnvironment.TickCount64 - executedTime, sa.RequestDetails);
                        }

                        // Cleared after every entry so a later detainer never sees values left
                        // from an earlier one.
                        _detainedTask = null;
                        _detainedPromise = null;
                        _detainedMethod = null;
                    }

                    // Released once per dequeued item; the next loop pass takes it again if more
                    // items are waiting.
                    Volatile.Write(ref _semaphore, 0);
                }
                else
                {
                    // exchange failed, another Process is already running
                    return;
                }
            }
        }

        /// <summary>
        /// The optional Task parameter lets this chain directly after an inline async task through
        /// ContinueWith.
        /// </summary>
        private void ProcessNext(Task ignore = null)
        {
            Volatile.Write(ref _semaphore, 0);
            Process().ContinueAsynchronouslyIgnoreExceptions();
        }

        /// <summary>
        /// Each event helper skips a null handler and swallows handler exceptions, so an observer
        /// that fails never changes queue processing or an action's outcome.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Enqueuing(ISequentializerEvents ev, MethodInfo method, RequestDetails details) 
        {
            if (ev != null) 
            {
                try 
                {
                    ev.Enqueuing(this, method, details);
                } 
                catch 
                {
                    // pass
                }
            }
        }

        /// <summary>
        /// delayMillis is the TickCount64 difference between the entry's enqueue time and the
        /// moment it is reported.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Dequeued(ISequentializerEvents ev, MethodInfo method, ulong delayMillis, RequestDetails details) 
        {
            if (ev != null) 
            {
                try 
                {
                    ev.Dequeued(this, method, delayMillis, details);
                } 
                catch 
                {
                    // pass
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Calling(ISequentializerEvents ev, MethodInfo method, bool inlined, RequestDetails details) 
        {           
            if (ev != null) 
            {
                try 
                {
                    ev.Calling(this, method, inlined, details);
                } 
                catch 
                {
                    // pass
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CallEnded(ISequentializerEvents ev, MethodInfo method, ulong durationMillis, RequestDetails details) 
        {
            if (ev != null) 
            {
                try 
                {
                    ev.CallEnded(this, method, durationMillis, details);
                } 
                catch 
                {
                    // pass
                }
            }
        }
    }
}
