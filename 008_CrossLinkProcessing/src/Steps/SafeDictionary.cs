/*
 * Lets a ConcurrentDictionary be used where IConcurrentDictionary is expected. Each explicit
 * interface member forwards straight to the inherited ConcurrentDictionary method of the same
 * name. Callers using the interface therefore get the same thread-safe add, remove, update and
 * get-or-add behaviour.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using SelvaTor.Core.Utility;
using SelvaTor.Store.DataStructures;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// Concurrent dictionary exposed through IConcurrentDictionary.
    /// </summary>
    public class SafeDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>, IConcurrentDictionary<TKey, TValue>
    {
        public SafeDictionary()
        {
        }

        /// <summary>
        /// A custom comparer lets tuple or peptide keys match by rules other than default equality,
        /// as in the storage factories' pair and candidate maps.
        /// </summary>
        public SafeDictionary(IEqualityComparer<TKey> equalityComparer) : base(equalityComparer)
        {
        }

        bool IConcurrentDictionary<TKey, TValue>.TryAdd(TKey k, TValue v)
        {
            return TryAdd(k, v);
        }

        bool IConcurrentDictionary<TKey, TValue>.TryRemove(TKey k, out TValue v)
        {
            return TryRemove(k, out v);
        }

        TValue IConcurrentDictionary<TKey, TValue>.AddOrUpdate(TKey key, TValue val, System.Func<TKey, TValue, TValue> updateValueFactory)
        {
            return AddOrUpdate(key, val, updateValueFactory);
        }

        TValue IConcurrentDictionary<TKey, TValue>.GetOrAdd(TKey key, TValue value)
        {
            return GetOrAdd(key, value);
        }
    }
}
