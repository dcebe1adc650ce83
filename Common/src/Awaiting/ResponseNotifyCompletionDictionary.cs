/*
 * Keeps pending awaitable responses by request key, each optionally tied to a cancellation token.
 * TryCreate adds a new notifier for a key that is not already pending and registers a callback
 * that removes the key and fails the notifier with OperationCanceledException when the token is
 * cancelled. TrySetResponse and TrySetException remove the key first, so only one path completes
 * each notifier. They then dispose the cancellation registration, which a second dictionary keyed
 * by notifier holds for whichever path finishes first.
 */
using Common.Tracking;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Common.Awaiting
{
    public class ResponseNotifyCompletionDictionary<TKey, TResponse>
    {
        private readonly ConcurrentDictionary<TKey, ResponseNotifyCompletion<TResponse>> _notifiers; 
        private readonly ConcurrentDictionary<ResponseNotifyCompletion<TResponse>, CancellationTokenRegistration> _registrations;

        public ResponseNotifyCompletionDictionary()
        {
            _notifiers = new ConcurrentDictionary<TKey, ResponseNotifyCompletion<TResponse>>();
            _registrations = new ConcurrentDictionary<ResponseNotifyCompletion<TResponse>, CancellationTokenRegistration>();
        }

        private void ReleaseRegistration(ResponseNotifyCompletion<TResponse> notifier)
        {
            if (_registrations.TryRemove(notifier, out var reg))
            {
                reg.Dispose();
            }
        }

        public int Count
        {
            get => _notifiers.Count;
        }

        public bool TryCreate(TKey key, CancellationToken cancellation, ref ResponseNotifyCompletion<TResponse> notifier)
        {
            var newNotifier = new ResponseNotifyCompletion<TResponse>();
            // Duplicate key: TryAdd fails, the new notifier is dropped, and the method returns
            // false with notifier set to null.
            if (_notifiers.TryAdd(key, newNotifier))
            {
                var tokenReg = new CancellationTokenRegistration();
                if (!cancellation.IsCancellationRequested)
                {
                    tokenReg = cancellation.Register(() =>
                    {
                        _notifiers.TryRemove(key, out _);
                        tokenReg.Dispose();
                        ReleaseRegistration(newNotifier);
                        newNotifier.SetException(new OperationCanceledException(cancellation));
                    });
                    _registrations[newNotifier] = tokenReg;
                    // If a response or cancellation removed this key while the callback was being
                    // registered, that path found nothing to release, so the entry just stored is
                    // released here.
                    if (!_notifiers.TryGetValue(key, out var current) || !ReferenceEquals(current, newNotifier))
                    {
                        ReleaseRegistration(newNotifier);
                    }
                }

                // Covers a token already cancelled on entry, when no callback was registered, and
                // one cancelled during registration; the notifier is still returned, already
                // faulted.
                if (cancellation.IsCancellationRequested)
                {
                    _notifiers.TryRemove(key, out _);
                    tokenReg.Dispose();
                    ReleaseRegistration(newNotifier);
                    newNotifier.SetException(new OperationCanceledException(cancellation));
                }

                notifier = newNotifier;
                return true;
            }

            notifier = null;
            return false;
        }

        public bool TrySetResponse(TKey key, TResponse response, RequestDetails details = null)
        {
            // Unknown or already completed key: returns false without touching any notifier.
            if (!_notifiers.TryRemove(key, out var notifier))
            {
                return false;
            }
            ReleaseRegistration(notifier);
            return notifier.SetResult(response, details);
        }

        public bool TrySetException(TKey key, Exception exception)
        {
            if (!_notifiers.TryRemove(key, out var notifier))
            {
                return false;
            }
            ReleaseRegistration(notifier);
            return notifier.SetException(exception);

        }
    }
}
