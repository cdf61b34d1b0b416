/*
 * Positions are cut into integer bin vectors, one per dimension, and items are kept in lists keyed
 * by those vectors under a reader/writer lock that lets queries run together while adds are
 * exclusive. A lookup is two steps: CreateQuery turns a center and tolerances into lower and upper
 * bin vectors, and RetrieveRangeIntersection returns every item in that box of bins. It picks
 * either a walk through every bin vector in the box or a scan of all stored bins, whichever is
 * smaller. ArrayMassCountIndex keeps only counts in a fixed array, bumped atomically and summed
 * over the bins a tolerance window touches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SelvaTor.Core.Indexing
{
    /// <summary>
    /// Items placed at points of an n-dimensional space (retention time, m/z, charge, ...), kept
    /// in bins of fixed width per dimension, and found by ranges of bins. Adding is thread-safe.
    /// </summary>
    public class NDIndex<T>
    {
        private readonly double[] _binWidths;
        private readonly Dictionary<BinKey, List<T>> _bins = new Dictionary<BinKey, List<T>>();
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public NDIndex(double[] binWidths)
        {
            if (binWidths == null || binWidths.Length == 0 || binWidths.Any(w => w <= 0))
                throw new ArgumentException("Every dimension needs a positive bin width.", nameof(binWidths));
            // The widths are copied, so later changes to the caller's array cannot move the bins
            // of items already stored.
            _binWidths = binWidths.ToArray();
        }

        /// <summary>
        /// An index with bins of width 1 in each of <paramref name="dimensions"/> dimensions.
        /// </summary>
        public NDIndex(int dimensions) : this(Enumerable.Repeat(1d, dimensions).ToArray())
        {
        }

        public int Dimensions => _binWidths.Length;

        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                // Each call walks every bin under the read lock, so its cost grows with the number
                // of non-empty bins.
                try { return _bins.Values.Sum(l => l.Count); }
                finally { _lock.ExitReadLock(); }
            }
        }

        public int[] GetBin(double[] position)
        {
            if (position.Length != Dimensions)
                throw new ArgumentException($"The position needs {Dimensions} values.", nameof(position));
            var bin = new int[Dimensions];
            for (var d = 0; d < Dimensions; d++)
                bin[d] = (int)Math.Floor(position[d] / _binWidths[d]);
            return bin;
        }

        public void Add(double[] position, T item)
        {
            // The key is built outside the lock because GetBin only reads the widths, which never
            // change after construction.
            var key = new BinKey(GetBin(position));
            _lock.EnterWriteLock();
            try
            {
                if (!_bins.TryGetValue(key, out var list))
                    _bins[key] = list = new List<T>();
                list.Add(item);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The bins from center - lowerTolerance to center + upperTolerance (upperTolerance is
        /// lowerTolerance when null).
        /// </summary>
        public (int[], int[]) CreateQuery(double[] center, double[] lowerTolerance, double[] upperTolerance)
        {
            // Exact positions are not kept, so results cover whole bins. With center 10, tolerance
            // 0.3 and width 1, the bounds 9.7 and 10.3 give bins 9 and 10, and items anywhere from
            // 9 up to just below 11 come back.
            upperTolerance = upperTolerance ?? lowerTolerance;
            var low = new double[Dimensions];
            var high = new double[Dimensions];
            for (var d = 0; d < Dimensions; d++)
            {
                low[d] = center[d] - lowerTolerance[d];
                high[d] = center[d] + upperTolerance[d];
            }

            return (GetBin(low), GetBin(high));
        }

        /// <summary>
        /// The items in the bins that lie between <paramref name="lowerBins"/> and
        /// <paramref name="upperBins"/> (both included) in every dimension.
        /// </summary>
        public IEnumerable<T> RetrieveRangeIntersection(int[] lowerBins, int[] upperBins)
        {
            var result = new List<T>();
            _lock.EnterReadLock();
            try
            {
                // This counts the bin vectors in the box. Multiplying stops once the count passes
                // the number of stored bins, which already decides the branch and keeps the
                // product small. An inverted range counts as 0. For example, bins 0..2 by 5..6
                // give 3 × 2 = 6, and an index holding 4 bins takes the scan instead.
                long combinations = 1;
                for (var d = 0; d < Dimensions && combinations <= _bins.Count; d++)
                    combinations *= Math.Max(0, (long)upperBins[d] - lowerBins[d] + 1);

                if (combinations <= _bins.Count)
                {
                    var current = lowerBins.ToArray();
                    // Returning here still leaves the read lock through the finally block.
                    if (combinations == 0) return result;
                    while (true)
                    {
                        if (_bins.TryGetValue(new BinKey(current), out var list))
                            result.AddRange(list);
                        // This is an odometer step. Dimension 0 advances; when it passes its upper
                        // bound it resets to its lower bound and carries into the next dimension.
                        // A carry out of the last dimension means every vector was visited.
                        var d = 0;
                        while (d < Dimensions && ++current[d] > upperBins[d])
                        {
                            current[d] = lowerBins[d];
                            d++;
                        }

                        if (d == Dimensions) break;
                    }
                }
                else
                {
                    // This costs one Within check per stored bin, however wide the box is.
                    foreach (var kvp in _bins)
                        if (kvp.Key.Within(lowerBins, upperBins))
                            result.AddRange(kvp.Value);
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }

            return result;
        }

        private struct BinKey : IEquatable<BinKey>
        {
            /// <summary>
            /// The key's array is a private copy, so the odometer's reuse of current cannot change
            /// a key already in the dictionary.
            /// </summary>
            private readonly int[] _bins;
            private readonly int _hash;

            public BinKey(int[] bins)
            {
                _bins = bins.ToArray();
                // For example, [1, 2] hashes to (17 × 31 + 1) × 31 + 2 = 16370. Equals compares
                // this cached hash before the elements.
                var hash = 17;
                foreach (var b in _bins)
                    hash = hash * 31 + b;
                _hash = hash;
            }

            public bool Within(int[] lower, int[] upper)
            {
                for (var d = 0; d < _bins.Length; d++)
                    if (_bins[d] < lower[d] || _bins[d] > upper[d])
                        return false;
                return true;
            }

            public bool Equals(BinKey other)
            {
                return _hash == other._hash && _bins.SequenceEqual(other._bins);
            }

            public override bool Equals(object obj)
            {
                return obj is BinKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return _hash;
            }
        }
    }

    /// <summary>
    /// Counts of masses, to ask how many fall within a tolerance of a mass.
    /// </summary>
    public interface IMassCountIndex
    {
        void Increment(double mass);
        int Count(double mass, double tolerance);
    }

    /// <summary>
    /// Mass counts in an array of bins of width <c>binSize</c> from 0 to <c>maximumMass</c>;
    /// masses outside are not counted. Incrementing is thread-safe.
    /// </summary>
    public class ArrayMassCountIndex : IMassCountIndex
    {
        private readonly double _binSize;
        private readonly int[] _counts;

        public ArrayMassCountIndex(double binSize, double maximumMass)
        {
            _binSize = binSize;
            // With binSize 0.5 and maximumMass 100, this gives 201 bins (0..200), so a mass
            // exactly at the maximum is still counted.
            _counts = new int[(int)Math.Ceiling(maximumMass / binSize) + 1];
        }

        public void Increment(double mass)
        {
            var bin = (int)Math.Floor(mass / _binSize);
            if (bin >= 0 && bin < _counts.Length)
                Interlocked.Increment(ref _counts[bin]);
        }

        /// <summary>
        /// The count of the bins from mass - tolerance to mass + tolerance.
        /// </summary>
        public int Count(double mass, double tolerance)
        {
            // Bounds are clamped to the array, and whole bins are summed. With binSize 1, mass
            // 10.4 and tolerance 0.5, bins 9..10 count every mass from 9 up to just below 11.
            var low = Math.Max(0, (int)Math.Floor((mass - tolerance) / _binSize));
            var high = Math.Min(_counts.Length - 1, (int)Math.Floor((mass + tolerance) / _binSize));
            var sum = 0;
            for (var bin = low; bin <= high; bin++)
                sum += Volatile.Read(ref _counts[bin]);
            return sum;
        }
    }
}
