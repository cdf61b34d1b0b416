// Stands in for the outside library NFX (NFX.ApplicationModel.Pile): the cache table and the
// store it comes from, held in memory instead of in a native-memory pile. Only the members the
// tree calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NFX.ApplicationModel.Pile
{
    /// <summary>
    /// What a put did to the table.
    /// </summary>
    public enum PutResult
    {
        Inserted,
        Replaced
    }

    /// <summary>
    /// One key of a table, with its value when the enumeration asked for values.
    /// </summary>
    public interface ICacheEntry<TKey>
    {
        TKey Key { get; }
        object Value { get; }
    }

    /// <summary>
    /// A named table of values by key. Get returns null for an absent key.
    /// </summary>
    public interface ICacheTable<TKey>
    {
        long Count { get; }
        bool ContainsKey(TKey key);
        object Get(TKey key);
        PutResult Put(TKey key, object value);
        bool Remove(TKey key);
        void Purge();

        /// <summary>
        /// Returns the value under the key; when there is none, stores and returns what the factory
        /// makes from (table, key, factoryContext). The result is null when the key was there.
        /// </summary>
        object GetOrPut(TKey key, Func<ICacheTable<TKey>, TKey, object, object> valueFactory, object factoryContext, out PutResult? putResult);

        /// <summary>
        /// A snapshot of the entries; their Value is null unless withValues is true.
        /// </summary>
        IEnumerable<ICacheEntry<TKey>> AsEnumerable(bool withValues);
    }

    /// <summary>
    /// The store that hands out tables by name.
    /// </summary>
    public interface ICache
    {
        ICacheTable<TKey> GetOrCreateTable<TKey>(string tableName, IEqualityComparer<TKey> keyComparer = null);
    }

    /// <summary>
    /// A store whose tables live in this process's memory. Asking twice for one name gives the
    /// same table; asking for it with another key type throws.
    /// </summary>
    public class LocalCache : ICache
    {
        private readonly Dictionary<string, object> _tables = new Dictionary<string, object>();

        public ICacheTable<TKey> GetOrCreateTable<TKey>(string tableName, IEqualityComparer<TKey> keyComparer = null)
        {
            if (tableName == null)
                throw new ArgumentNullException(nameof(tableName));
            lock (_tables)
            {
                if (_tables.TryGetValue(tableName, out var existing))
                {
                    if (existing is ICacheTable<TKey> table)
                        return table;
                    throw new InvalidOperationException(string.Format("Table '{0}' holds keys of another type than {1}.", tableName, typeof(TKey).Name));
                }
                var created = new CacheTable<TKey>(keyComparer);
                _tables.Add(tableName, created);
                return created;
            }
        }
    }

    internal sealed class CacheTable<TKey> : ICacheTable<TKey>
    {
        private readonly Dictionary<TKey, object> _items;

        public CacheTable(IEqualityComparer<TKey> keyComparer)
        {
            _items = new Dictionary<TKey, object>(keyComparer ?? EqualityComparer<TKey>.Default);
        }

        public long Count
        {
            get { lock (_items) return _items.Count; }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_items) return _items.ContainsKey(key);
        }

        public object Get(TKey key)
        {
            lock (_items) return _items.TryGetValue(key, out var value) ? value : null;
        }

        public PutResult Put(TKey key, object value)
        {
            lock (_items)
            {
                var result = _items.ContainsKey(key) ? PutResult.Replaced : PutResult.Inserted;
                _items[key] = value;
                return result;
            }
        }

        public bool Remove(TKey key)
        {
            lock (_items) return _items.Remove(key);
        }

        public void Purge()
        {
            lock (_items) _items.Clear();
        }

        public object GetOrPut(TKey key, Func<ICacheTable<TKey>, TKey, object, object> valueFactory, object factoryContext, out PutResult? putResult)
        {
            lock (_items)
            {
                if (_items.TryGetValue(key, out var existing))
                {
                    putResult = null;
                    return existing;
                }
                var value = valueFactory(this, key, factoryContext);
                _items.Add(key, value);
                putResult = PutResult.Inserted;
                return value;
            }
        }

        public IEnumerable<ICacheEntry<TKey>> AsEnumerable(bool withValues)
        {
            lock (_items)
                return _items.Select(kv => (ICacheEntry<TKey>) new Entry(kv.Key, withValues ? kv.Value : null)).ToList();
        }

        private sealed class Entry : ICacheEntry<TKey>
        {
            public Entry(TKey key, object value)
            {
                Key = key;
                Value = value;
            }

            public TKey Key { get; }
            public object Value { get; }
        }
    }
}
