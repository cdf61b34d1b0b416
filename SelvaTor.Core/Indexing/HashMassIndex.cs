using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvaTor.Core.Indexing
{
    /// <summary>
    /// Items looked up by mass (or m/z, retention time, ...).
    /// </summary>
    public interface IMassIndex<T>
    {
        int Count { get; }
        void Add(double mass, T item);
        IEnumerable<T> GetRange(double lowerMass, double upperMass);
        int GetBin(double mass);
        IEnumerable<T> GetValues(int bin);
    }

    /// <summary>
    /// A mass index made of bins of fixed width: bin n holds the items whose mass m has
    /// floor(m / BinSize) == n. Each item keeps its exact mass, so a range query returns only the
    /// items inside the range.
    /// </summary>
    public class MassIndexBase<T> : IMassIndex<T>
    {
        private readonly Dictionary<int, List<(double mass, T item)>> _bins = new Dictionary<int, List<(double, T)>>();
        private int _count;

        public MassIndexBase(double binSize)
        {
            if (binSize <= 0) throw new ArgumentOutOfRangeException(nameof(binSize));
            BinSize = binSize;
        }

        public MassIndexBase(IEnumerable<(double, T)> items, double binSize) : this(binSize)
        {
            foreach (var (mass, item) in items)
                Add(mass, item);
        }

        public double BinSize { get; }

        public int Count
        {
            get { lock (_bins) return _count; }
        }

        public int GetBin(double mass)
        {
            return (int)Math.Floor(mass / BinSize);
        }

        public virtual void Add(double mass, T item)
        {
            var bin = GetBin(mass);
            lock (_bins)
            {
                if (!_bins.TryGetValue(bin, out var list))
                    _bins[bin] = list = new List<(double, T)>();
                if (!Accept(list, item)) return;
                list.Add((mass, item));
                _count++;
            }
        }

        /// <summary>
        /// Whether an item may be added to a bin that already holds <paramref name="bin"/>.
        /// </summary>
        protected virtual bool Accept(List<(double mass, T item)> bin, T item)
        {
            return true;
        }

        /// <summary>
        /// The number of bins holding at least one item.
        /// </summary>
        public int BinCount
        {
            get { lock (_bins) return _bins.Count(kvp => kvp.Value.Count > 0); }
        }

        /// <summary>
        /// Whether the bin of <paramref name="mass"/> holds <paramref name="item"/>.
        /// </summary>
        public bool Contains(double mass, T item)
        {
            lock (_bins)
                return _bins.TryGetValue(GetBin(mass), out var list) && list.Any(t => EqualityComparer<T>.Default.Equals(t.item, item));
        }

        /// <summary>
        /// Removes <paramref name="item"/> from the bin of <paramref name="mass"/> (every entry
        /// equal to it, or comparing as 0 with <paramref name="comparer"/> when one is given).
        /// </summary>
        public void RemoveEntry(double mass, T item, IComparer<T> comparer = null)
        {
            lock (_bins)
            {
                if (!_bins.TryGetValue(GetBin(mass), out var list)) return;
                _count -= list.RemoveAll(t => comparer != null ? comparer.Compare(t.item, item) == 0 : EqualityComparer<T>.Default.Equals(t.item, item));
            }
        }

        public bool Any()
        {
            return Count > 0;
        }

        public bool Any(int bin)
        {
            lock (_bins)
                return _bins.TryGetValue(bin, out var list) && list.Count > 0;
        }

        /// <summary>
        /// The items of each bin by bin number.
        /// </summary>
        public IReadOnlyDictionary<int, List<T>> Data
        {
            get
            {
                lock (_bins)
                    return _bins.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(t => t.item).ToList());
            }
        }

        /// <summary>
        /// Every non-empty bin as its lower mass and its items, by ascending mass.
        /// </summary>
        public IEnumerable<(double lowerMass, List<T> members)> Bins
        {
            get
            {
                lock (_bins)
                    return _bins.Where(kvp => kvp.Value.Count > 0).OrderBy(kvp => kvp.Key)
                        .Select(kvp => (kvp.Key * BinSize, kvp.Value.Select(t => t.item).ToList())).ToList();
            }
        }

        public IEnumerable<T> GetValues(int bin)
        {
            lock (_bins)
                return _bins.TryGetValue(bin, out var list) ? list.Select(t => t.item).ToList() : new List<T>();
        }

        /// <summary>
        /// The numbers of the non-empty bins that overlap the range.
        /// </summary>
        public IEnumerable<int> GetBinsInRange(double lowerMass, double upperMass)
        {
            var result = new List<int>();
            for (var bin = GetBin(lowerMass); bin <= GetBin(upperMass); bin++)
                if (Any(bin))
                    result.Add(bin);
            return result;
        }

        /// <summary>
        /// Every item, by ascending bin.
        /// </summary>
        public IEnumerable<T> Flatten()
        {
            lock (_bins)
                return _bins.OrderBy(kvp => kvp.Key).SelectMany(kvp => kvp.Value.Select(t => t.item)).ToList();
        }

        /// <summary>
        /// The lowest mass held (NaN when empty).
        /// </summary>
        public double MinMass()
        {
            lock (_bins)
                return _count == 0 ? double.NaN : _bins.Values.SelectMany(l => l).Min(t => t.mass);
        }

        /// <summary>
        /// The highest mass held (NaN when empty).
        /// </summary>
        public double MaxMass()
        {
            lock (_bins)
                return _count == 0 ? double.NaN : _bins.Values.SelectMany(l => l).Max(t => t.mass);
        }

        /// <summary>
        /// The items of this index that have no item of <paramref name="other"/> within one bin
        /// width of their mass.
        /// </summary>
        public IEnumerable<T> LeftSetDifference(MassIndexBase<T> other)
        {
            List<(double mass, T item)> items;
            lock (_bins)
                items = _bins.Values.SelectMany(l => l).ToList();
            return items.Where(t => !other.GetRangeWithMass(t.mass - other.BinSize, t.mass + other.BinSize).Any())
                .Select(t => t.item).ToList();
        }

        /// <summary>
        /// The items with lowerMass &lt;= mass &lt;= upperMass.
        /// </summary>
        public IEnumerable<T> GetRange(double lowerMass, double upperMass)
        {
            return GetRangeWithMass(lowerMass, upperMass).Select(t => t.Item2);
        }

        /// <summary>
        /// As <see cref="GetRange"/>, with each item's mass.
        /// </summary>
        public IEnumerable<(double, T)> GetRangeWithMass(double lowerMass, double upperMass)
        {
            var result = new List<(double, T)>();
            lock (_bins)
            {
                for (var bin = GetBin(lowerMass); bin <= GetBin(upperMass); bin++)
                    if (_bins.TryGetValue(bin, out var list))
                        result.AddRange(list.Where(t => t.mass >= lowerMass && t.mass <= upperMass));
            }

            return result;
        }
    }

    /// <summary>
    /// The mass index with hashed bins.
    /// </summary>
    public class HashMassIndex<T> : MassIndexBase<T>
    {
        public HashMassIndex(double binSize) : base(binSize)
        {
        }

        public HashMassIndex(IEnumerable<(double, T)> items, double binSize) : base(items, binSize)
        {
        }
    }

    /// <summary>
    /// A hash mass index that keeps a value only once per bin.
    /// </summary>
    public class HashMassWithUniqueValuesIndex<T> : HashMassIndex<T>
    {
        public HashMassWithUniqueValuesIndex(double binSize) : base(binSize)
        {
        }

        protected override bool Accept(List<(double mass, T item)> bin, T item)
        {
            return !bin.Any(t => EqualityComparer<T>.Default.Equals(t.item, item));
        }
    }
}
