/*
 * Awaitable one-shot result holder: a caller awaits the instance directly, since GetAwaiter
 * returns itself, while another thread completes it once with either a value or an exception. The
 * first SetResult or SetException call wins through an atomic flag, and later calls return false
 * and change nothing. Completion stores the outcome, publishes IsCompleted and then takes any
 * registered continuation and runs it on the thread pool. OnCompleted runs the continuation inline
 * when completion has already happened.
 */
using Common.Tasks;
using Common.Tracking;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Awaiting
{
    public class ResponseNotifyCompletion<TResult> : INotifyCompletion
    {
        private Action _continuation;
        private TResult _result;
        private bool _isCompleted;
        private Exception _exception;
        /// <summary>
        /// Stays 0 until the first completion call swaps in 1, and is never reset, so an instance
        /// completes at most once.
        /// </summary>
        private int _semaphore;
        private RequestDetails _details;

        public ResponseNotifyCompletion()
        {
            _continuation = null;
            _result = default(TResult);
            _isCompleted = false;
            _exception = null;
            _semaphore = 0;
            _details = null;
        }

        public ResponseNotifyCompletion<TResult> GetAwaiter() => this;

        public bool IsCompleted
        {
            get => _isCompleted;
        }

        public RequestDetails Details
        {
            get => _details;
        }

        public void OnCompleted(Action continuation)
        {
            Interlocked.Exchange(ref _continuation, continuation);
            if (_isCompleted)
            {
                // Swapping the field to null means only one of this path and SetResultOrException
                // takes and invokes a given continuation.
                var c = Interlocked.Exchange(ref _continuation, null);
                c?.Invoke();
            }
        }

        public TResult GetResult()
        {
            if (_exception != null)
            {
                throw _exception;
            }

            return _result;
        }

        public bool SetResult(TResult result, RequestDetails details = null)
        {
            return SetResultOrException(result, null, details);
        }

        public bool SetException(Exception exc)
        {
            return SetResultOrException(default(TResult), exc, null);
        }

        private bool SetResultOrException(TResult result, Exception exc, RequestDetails details)
        {
            var success = Interlocked.Exchange(ref _semaphore, 1) == 0;
            if (success)
            {
                _result = result;
                _details = details;
                _exception = exc;
                // Written after the result, details and exception, so a reader that sees
                // IsCompleted true also sees the values stored above.
                Volatile.Write(ref _isCompleted, true);

                var c = Interlocked.Exchange(ref _continuation, null);
                if (c != null)
                {
                    Task.Run(c).ContinueAsynchronouslyIgnoreExceptions();
                }
            }

            return success;
        }
    }
}
