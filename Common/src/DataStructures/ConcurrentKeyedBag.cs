/*
 * A thread-safe multimap that keeps an unordered bag of values for each key, so objects can be
 * pooled and taken back by key. A key's bag is created on its first Add and removed only by Clear,
 * so ContainsKey stays true after every value is taken.
 */
namespace Common.DataStructures
{
    using System.Collections.Concurrent;

    public class ConcurrentKeyedBag<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, ConcurrentBag<TValue>> _pool = new();

        public bool ContainsKey(TKey key) => _pool.ContainsKey(key);

        public bool TryTake(TKey key, out TValue obj)
        {
            if (_pool.TryGetValue(key, out ConcurrentBag<TValue>? keyedPool) && keyedPool.TryTake(out obj))
                return true;

            obj = default!;
            return false;
        }

        public void Add(TKey key, TValue obj)
        {
            // The lookup avoids building a new bag on every Add; GetOrAdd can still build one that
            // loses a race and is thrown away.
            if (!_pool.TryGetValue(key, out ConcurrentBag<TValue>? keyedPool))
                keyedPool = _pool.GetOrAdd(key, new ConcurrentBag<TValue>());
            keyedPool.Add(obj);
        }

        public void Clear(TKey key)
        {
            if (_pool.TryRemove(key, out ConcurrentBag<TValue>? keyedPool))
            {
                while (keyedPool.TryTake(out _))
                {
                    // go on until bag is empty
                }
            }
        }

        public int Count(TKey key) => !_pool.TryGetValue(key, out ConcurrentBag<TValue>? keyedPool) ? 0 : keyedPool.Count;
    }
}
