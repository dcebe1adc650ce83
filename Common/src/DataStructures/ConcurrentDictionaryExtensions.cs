namespace Common.DataStructures
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.R9.Extensions.Diagnostics;

    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        /// Atomically gets the task for the key, or adds one whose value is produced by the specified valueFactory
        /// if that key doesn't exist in the dictionary.
        /// </summary>
        /// <returns>The value of the existing or added task.</returns>
        public static async Task<TValue?> GetOrAddAsync<TKey, TValue>(
            this ConcurrentDictionary<TKey, Task<TValue?>> dictionary,
            TKey key,
            Func<TKey, Task<TValue?>> valueFactory)
        {
            // Caches the Task rather than the value, so concurrent callers for the same key await
            // one factory run.
            TaskCompletionSource<TValue?>? tcs;
            do
            {
                // Check to see if the agent is adding or already exist.
                // We have better way is to use pessimistic lock; however, this
                // approach may lead to entire dictionary locked.
                if (dictionary.TryGetValue(key, out Task<TValue?>? tValue))
                {
                    return await tValue.ConfigureAwait(false);
                }

                tcs = new TaskCompletionSource<TValue?>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            // Beware there's a risk of generating two objects. Since there's a small window between
            // the check above and the following statement (TryAdd). The check below is the following statement
            // name double check pattern (DCP). However, the DCP provides high concurrency compared to lock mechanism
            // as long as there's not a huge number of double generations.
            while (!dictionary.TryAdd(key, tcs.Task));

            try
            {
                TValue? value = await valueFactory(key).ConfigureAwait(false);
                tcs.SetResult(value);
                // Awaiting tcs.Task instead of returning value directly keeps the result identical
                // to what other waiters observe.
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);

                // Remove the failed entry so that later callers can try again.
                dictionary.TryRemove(key, out _);

                // Now we can throw the exception to the caller when it wants the real value.
                // Caution the caller must handle the failure.
                throw;
            }
        }

        /// <summary>
        /// Return the old value.
        /// </summary>
        public static TValue? AddOrReplace<TKey, TValue>(
            this ConcurrentDictionary<TKey, TValue?> dictionary,
            TKey key,
            TValue? val,
            Predicate<TValue?>? replacementValidator = null)
        {
            Throws.IfNull(dictionary);
            Throws.IfNull(key);

            while (true)
            {
                if (dictionary.TryGetValue(key, out TValue? old))
                {
                    // Allow the caller a chance to verify the replacement.
                    if (replacementValidator is not null && !replacementValidator(old))
                    {
                        return val;
                    }

                    // Compare-and-swap against the value read above. A concurrent change or
                    // removal makes it retry from the lookup.
                    if (!dictionary.TryUpdate(key, val, old))
                        continue; // retry, other thread has modified or removed, start over

                    return old;
                }

                if (dictionary.TryAdd(key, val))
                    break;
            }

            // default is returned when no previous value existed, which is the same result as a
            // stored null.
            return default;
        }

        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue?> dictionary, TKey key, TValue? value)
        {
            Throws.IfNull(dictionary);
            // Removes only when both the key and the value match under the default comparer, which
            // avoids deleting an entry another thread replaced.
            return ((ICollection<KeyValuePair<TKey, TValue?>>)dictionary).Remove(new KeyValuePair<TKey, TValue?>(key, value));
        }
    }
}
