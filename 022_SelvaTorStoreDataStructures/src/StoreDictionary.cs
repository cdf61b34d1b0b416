/*
 * Presents an ICacheTable keyed by K as a dictionary of V: every read, write and enumeration goes
 * straight to the table, and values are cast from the table's entries back to V. The
 * concurrent-style methods rely on the table's GetOrPut and the PutResult it reports. The
 * collection-style methods combine ContainsKey, Get, Put and Remove. Throughout, a null from Get
 * is treated as a missing key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Utility;
using NFX.ApplicationModel.Pile;

namespace SelvaTor.Store.DataStructures
{
    public class StoreDictionary<K, V> : IConcurrentDictionary<K, V>
    {
        private ICacheTable<K> _table;
        private IEqualityComparer<V> _valueComparer;
        
        public StoreDictionary(ICacheTable<K> table)
        {
            _table = table;
            // The default value comparer calls the value's own GetHashCode and Equals; Contains,
            // and through it Remove(KeyValuePair), uses it to match a stored value against a
            // pair's value.
            _valueComparer = new GenericIEqualityComparer<V>(a => a.GetHashCode(), (a,b) => a.Equals(b));
        }

        public StoreDictionary(ICacheTable<K> table, IEqualityComparer<V> valueComparer)
        {
            _table = table;
            _valueComparer = valueComparer;
        }
        
        /// <summary>
        /// When this wrapper is finalized it purges the table handed to the constructor, which is
        /// the same object exposed through the Table property.
        /// </summary>
        ~StoreDictionary()
        {
            _table.Purge();
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            // The true argument is passed wherever entry values are read, as in Values and CopyTo,
            // while Keys passes false and reads only each entry's Key.
            return _table.AsEnumerable(true).Select(e => new KeyValuePair<K, V>(e.Key, (V) e.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public ICacheTable<K> Table
        {
            get { return _table; }
        }
        
        // IConcurrentDictionary Methods
        public bool TryAdd(K k, V v)
        {
            // The value factory runs only when the key is absent; Inserted means v was stored, and
            // any other result means an existing value was kept and false is returned.
            _table.GetOrPut(k, (t, key, _) => v, null, out var result);
            return result == PutResult.Inserted;
        }

        public bool TryRemove(K k, out V v)
        {
            // The value is read in a separate step before removal; if the stored value is missing
            // or not a V, v is default.
            v = _table.Get(k) is V found ? found : default(V);
            return _table.Remove(k);
        }

        public V AddOrUpdate(K key, V val, Func<K, V, V> updateValueFactory)
        {
            V inserted = val;
            // GetOrPut stores val when the key is missing, or returns the stored value, which then
            // goes to the factory and is written back with Put. For example, with 5 stored and a
            // factory (k, old) => old + 1, the method stores and returns 6.
            var old = _table.GetOrPut(key, (t, k, o) => val, null, out var result);
            if (result != PutResult.Inserted)
            {
                inserted = updateValueFactory(key, (V) old);
                _table.Put(key, inserted);
            }
            return inserted;
        }

        public V GetOrAdd(K key, V value)
        {
            // Returns the existing value when one is present, otherwise the value just stored.
            return (V) _table.GetOrPut(key, (t, k, o) => value, null, out _);
        }
        
        // ICollection interface supported methods
        public void Add(KeyValuePair<K, V> item)
        {
            // Delegates to Add(K, V), so both the read-only check and the duplicate-key check
            // apply.
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            if (IsReadOnly)
            {
                throw new ArgumentException("Cannot clear a read-only dictionary.");
            }
            _table.Purge();
        }

        public bool Contains(KeyValuePair<K, V> item)
        {
            if (!_table.ContainsKey(item.Key))
            {
                return false;
            }

            var val = (V) _table.Get(item.Key);
            return _valueComparer.Equals(val, item.Value);
        }

        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
        {
            // Copies entries starting at arrayIndex until the array ends or the entries run out. A
            // null entry is skipped by stepping i back so it takes no slot. Entries beyond the
            // array's length are left out without an exception.
            using (var enumerator = _table.AsEnumerable(true).GetEnumerator())
            {
                enumerator.MoveNext();
                for (var i = arrayIndex; i < array.Length; i++)
                {
                    if (enumerator.Current == null)
                    {
                        if (enumerator.MoveNext())
                        {
                            i--;
                            continue;
                        }
                        break;
                    }
                    array[i] = new KeyValuePair<K, V>(enumerator.Current.Key, (V)enumerator.Current.Value);
                    
                    if(!enumerator.MoveNext())
                    {
                       break; 
                    }
                }
            }
        }

        public bool Remove(KeyValuePair<K, V> item)
        {
            // The key is removed only if its stored value matches under the value comparer.
            return Contains(item) && Remove(item.Key);
        }

        public int Count
        {
            // The table's count is narrowed to int by a cast.
            get { return (int) _table.Count; }
        }

        /// <summary>
        /// Only Add, Remove(K), Clear and the indexer's set check this flag.
        /// </summary>
        public bool IsReadOnly { get; set; }

        // Dictionary<TKey, TValue> interface supported methods.
        public bool ContainsKey(K k)
        {
            return _table.ContainsKey(k);
        }

        public void Add(K k, V v)
        {
            if (IsReadOnly)
            {
                throw new ArgumentException("Cannot add to a read-only dictionary.");
            }

            bool hadExistingValue = false;
            var existingVal = _table.Get(k);
            // Put runs only for a new key; for an existing key the stored value is left unchanged
            // and the exception is thrown afterwards.
            if (existingVal != null)
            {
                hadExistingValue = true;
            }
            else
            {
                _table.Put(k, v);
            }

            if (hadExistingValue)
            {
                throw new ArgumentException(string.Format("Key ({0}) already exists, cannot add value", k)); 
            }
        }

        public bool Remove(K k)
        {
            if (IsReadOnly)
            {
                throw new ArgumentException("Cannot remove from a read-only dictionary.");
            }
            return _table.Remove(k);
        }

        public bool TryGetValue(K k, out V v)
        {
            var result = _table.Get(k);
            // A null result means the key is missing, so v becomes default and false is returned.
            if (result != null)
            {
                v = (V) result; 
            }
            else
            {
                v = default(V); 
            }
            return result != null;
        }

        public V this[K k]
        {
            get
            {
                V v;
                // The getter never throws on a missing key; it returns default(V).
                TryGetValue(k, out v);
                return v; 
            }
            // Assignment adds the key or replaces its value; any set while read-only throws.
            set
            {
                if (IsReadOnly)
                {
                    throw new ArgumentException("Cannot add to a read-only dictionary.");
                }
                _table.Put(k, value);
            }
        }


        public ICollection<K> Keys
        {
            // Keys and Values are array snapshots, so later changes to the table do not show up in
            // them.
            get { return _table.AsEnumerable(false).Select(t => t.Key).ToArray(); }
        }

        public ICollection<V> Values
        {
            get { return _table.AsEnumerable(true).Select(t => (V) t.Value).ToArray(); }
        }
    }
}
