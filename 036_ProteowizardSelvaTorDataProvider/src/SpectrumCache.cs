using System.Collections.Concurrent;
using System.Linq;
using SelvaTor.Core.Domain;
using SelvaTor.Core.DataProvider;

namespace Proteowizard.SelvaTor.DataProvider
{
    internal class SpectrumCache
    {
        /// <summary>
        /// Keys are 0-based spectrum indexes.
        /// </summary>
        private ConcurrentDictionary<int, SpectrumCacheItem> cache;

        public SpectrumCache()
        {
            cache = new ConcurrentDictionary<int, SpectrumCacheItem>();
        }

        public void AddOrUpdate(int index, IMassSpectrum spectrum)
        {
            cache[index] = new SpectrumCacheItem(spectrum);
        }

        /// <summary>
        /// Returns the raw cache item stored for the given index.
        /// </summary>
        public SpectrumCacheItem ReadRawCacheItem(int index)
        {
            // Throws KeyNotFoundException for an absent index; check IsInCache first.
            return cache[index];
        }

        /// <summary>
        /// Returns the IMassSpectrum for the given index.
        /// </summary>
        public IMassSpectrum Read(int index)
        {
            var rCache = ReadRawCacheItem(index);

            if (rCache != null)
            {
                return rCache.Spectrum;
            }

            return null;
        }

        /// <summary>
        /// Returns true if the cache item if found in the cache; otherwise,
        /// false.
        /// </summary>
        public bool IsInCache(int index)
        {
            return cache.ContainsKey(index);
        }

        public void Clear()
        {
            while (cache.Keys.Count > 0)
            {
                // Each removed item is disposed, so spectra read from the cache earlier must not
                // be used after Clear.
                SpectrumCacheItem val = cache[cache.Keys.First()];
                cache.TryRemove(cache.Keys.First(), out _);
                val.Dispose();
            }
        }
    }
}
