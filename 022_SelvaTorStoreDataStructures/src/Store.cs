using System.Collections.Generic;
using System.ComponentModel.Composition;
using NFX.ApplicationModel.Pile;

namespace SelvaTor.Store
{
    /// <summary>
    /// Hands out the named tables that StoreDictionary sits on; one name is one shared table.
    /// </summary>
    public interface IStore
    {
        ICacheTable<K> GetOrCreateTable<K>(string name, IEqualityComparer<K> comparer = null);
    }

    /// <summary>
    /// The store exported to MEF: its tables live in one NFX cache for the whole program.
    /// </summary>
    [Export(typeof(IStore))]
    public class PileStore : IStore
    {
        private readonly ICache _cache = new LocalCache();

        public ICacheTable<K> GetOrCreateTable<K>(string name, IEqualityComparer<K> comparer = null)
        {
            return _cache.GetOrCreateTable(name, comparer);
        }
    }
}
