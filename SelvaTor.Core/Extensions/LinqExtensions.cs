using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;

namespace SelvaTor.Core.Extensions
{
    public static class LinqExtensions
    {
        /// <summary>
        /// The first item of each key, in the order of the source.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
                if (seen.Add(keySelector(item)))
                    yield return item;
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>
        /// Each item with its index.
        /// </summary>
        public static IEnumerable<(int, T)> Enumerate<T>(this IEnumerable<T> source)
        {
            var index = 0;
            foreach (var item in source)
                yield return (index++, item);
        }

        /// <summary>
        /// The items of the list, after which the list is empty (it is emptied when the enumeration
        /// starts).
        /// </summary>
        public static IEnumerable<T> Consume<T>(this List<T> list)
        {
            var items = list.ToList();
            list.Clear();
            list.TrimExcess();
            return items;
        }

        /// <summary>
        /// The items that match, or - when none does - what <paramref name="fallback"/> makes of the
        /// whole sequence.
        /// </summary>
        public static IEnumerable<T> WhereOrFallback<T>(this IEnumerable<T> source, Func<T, bool> predicate, Func<IEnumerable<T>, IEnumerable<T>> fallback)
        {
            var list = source as IList<T> ?? source.ToList();
            var matching = list.Where(predicate).ToList();
            return matching.Count > 0 ? matching : fallback(list);
        }

        /// <summary>
        /// Groups the items by key on several threads.
        /// </summary>
        public static ConcurrentDictionary<TKey, List<T>> ParallelGroupByToDictionary<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, ParallelOptions po = null)
        {
            var groups = new ConcurrentDictionary<TKey, List<T>>();
            Parallel.ForEach(source, po ?? GlobalPerformanceSettings.Default.PForOptions, item =>
            {
                var list = groups.GetOrAdd(keySelector(item), _ => new List<T>());
                lock (list)
                    list.Add(item);
            });
            return groups;
        }

        /// <summary>
        /// Groups the items by key and maps each key to what <paramref name="reducer"/> makes of its
        /// group, on several threads.
        /// </summary>
        public static ConcurrentDictionary<TKey, TResult> ParallelGroupByToDictionary<T, TKey, TResult>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<List<T>, TResult> reducer, ParallelOptions po = null)
        {
            var result = new ConcurrentDictionary<TKey, TResult>();
            po = po ?? GlobalPerformanceSettings.Default.PForOptions;
            Parallel.ForEach(source.ParallelGroupByToDictionary(keySelector, po), po, group => result[group.Key] = reducer(group.Value));
            return result;
        }

        /// <summary>
        /// Groups the items by key and reduces each group on several threads; the results come in
        /// no particular order.
        /// </summary>
        public static IEnumerable<TResult> ParallelGroupByReduce<T, TKey, TResult>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<List<T>, TResult> reducer)
        {
            var results = new ConcurrentBag<TResult>();
            Parallel.ForEach(source.ParallelGroupByToDictionary(keySelector).Values, GlobalPerformanceSettings.Default.PForOptions,
                group => results.Add(reducer(group)));
            return results.ToList();
        }

        /// <summary>
        /// The items of the left sequence that are not in the right one.
        /// </summary>
        public static IEnumerable<T> LeftDifference<T>(this IEnumerable<T> left, IEnumerable<T> right)
        {
            var rightSet = new HashSet<T>(right);
            return left.Where(item => !rightSet.Contains(item));
        }

        /// <summary>
        /// The items of the right sequence that are not in the left one.
        /// </summary>
        public static IEnumerable<T> RightDifference<T>(this IEnumerable<T> left, IEnumerable<T> right)
        {
            return right.LeftDifference(left);
        }

        /// <summary>
        /// Sample standard deviation (n - 1); NaN for fewer than two values.
        /// </summary>
        public static double StdDev(this IEnumerable<double> values)
        {
            var list = values as IList<double> ?? values.ToList();
            if (list.Count < 2) return double.NaN;
            var mean = list.Average();
            return Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
        }

        public static double StdDev<T>(this IEnumerable<T> source, Func<T, double> selector)
        {
            return source.Select(selector).StdDev();
        }

        /// <summary>
        /// Orders the items so that every item comes after the items it depends on. With
        /// <paramref name="throwOnCycle"/> a cycle throws; otherwise the items of a cycle are
        /// returned where the cycle is found.
        /// </summary>
        public static IEnumerable<T> TopologicalSort<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> dependencies, bool throwOnCycle = false)
        {
            var sorted = new List<T>();
            var visited = new HashSet<T>();
            var visiting = new HashSet<T>();
            foreach (var item in source)
                Visit(item, dependencies, sorted, visited, visiting, throwOnCycle);
            return sorted;
        }

        private static void Visit<T>(T item, Func<T, IEnumerable<T>> dependencies, List<T> sorted, HashSet<T> visited, HashSet<T> visiting, bool throwOnCycle)
        {
            if (visited.Contains(item)) return;
            if (!visiting.Add(item))
            {
                if (throwOnCycle)
                    throw new ArgumentException("Cyclic dependency found.");
                return;
            }

            foreach (var dependency in dependencies(item) ?? Enumerable.Empty<T>())
                Visit(dependency, dependencies, sorted, visited, visiting, throwOnCycle);
            visiting.Remove(item);
            visited.Add(item);
            sorted.Add(item);
        }

        /// <summary>
        /// Every non-empty combination of the items with at most <paramref name="size"/> items,
        /// smaller combinations first.
        /// </summary>
        public static IEnumerable<T[]> CombinationsOfItemsUpToSize<T>(this T[] items, int size)
        {
            for (var k = 1; k <= Math.Min(size, items.Length); k++)
            {
                var indexes = Enumerable.Range(0, k).ToArray();
                while (true)
                {
                    yield return indexes.Select(i => items[i]).ToArray();
                    var p = k - 1;
                    while (p >= 0 && indexes[p] == items.Length - k + p)
                        p--;
                    if (p < 0) break;
                    indexes[p]++;
                    for (var q = p + 1; q < k; q++)
                        indexes[q] = indexes[q - 1] + 1;
                }
            }
        }

        /// <summary>
        /// Every way to pick at most one value from each key's list (a key may be left out), the
        /// empty choice first.
        /// </summary>
        public static IEnumerable<IDictionary<TKey, TValue>> Permute<TKey, TValue>(this IDictionary<TKey, IList<TValue>> choices)
        {
            IEnumerable<IDictionary<TKey, TValue>> result = new[] { new Dictionary<TKey, TValue>() };
            foreach (var kvp in choices)
            {
                var key = kvp.Key;
                var values = kvp.Value;
                result = result.SelectMany(partial => new[] { partial }.Concat(values.Select(value =>
                {
                    var next = new Dictionary<TKey, TValue>(partial) { [key] = value };
                    return (IDictionary<TKey, TValue>)next;
                }))).ToList();
            }

            return result;
        }

        /// <summary>
        /// The items in random order (Fisher-Yates); <paramref name="onSwap"/> is told each swap
        /// (the array, and the two positions) so that data kept beside the items can follow.
        /// </summary>
        public static T[] Shuffle<T>(this IEnumerable<T> source, Action<T[], int, int> onSwap = null)
        {
            var array = source.ToArray();
            var random = new Random();
            for (var k = array.Length - 1; k > 0; k--)
            {
                var other = random.Next(k + 1);
                var t = array[k];
                array[k] = array[other];
                array[other] = t;
                onSwap?.Invoke(array, k, other);
            }

            return array;
        }

        public static string ReverseString(this string text)
        {
            if (text == null) return null;
            var chars = text.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// The positions of <paramref name="c"/> in the text.
        /// </summary>
        public static IEnumerable<int> GetCharIndexes(this string text, char c)
        {
            for (var i = 0; i < text.Length; i++)
                if (text[i] == c)
                    yield return i;
        }

        /// <summary>
        /// The data as points.
        /// </summary>
        public static IEnumerable<XYPoint> GetXYPairs(this IXYData data)
        {
            for (var i = 0; i < data.Count; i++)
                yield return new XYPoint(data.XValues[i], data.YValues[i]);
        }

        #region SIMD

        public static double[] AddSIMD(this double[] a, double[] b)
        {
            return Combine(a, b, (x, y) => x + y, (x, y) => x + y);
        }

        public static double[] AddSIMD(this double[] a, double value)
        {
            return Combine(a, value, (x, y) => x + y, (x, y) => x + y);
        }

        public static double[] MultiplySIMD(this double[] a, double[] b)
        {
            return Combine(a, b, (x, y) => x * y, (x, y) => x * y);
        }

        public static double[] MultiplySIMD(this double[] a, double value)
        {
            return Combine(a, value, (x, y) => x * y, (x, y) => x * y);
        }

        public static double[] DivideSIMD(this double[] a, double[] b)
        {
            return Combine(a, b, (x, y) => x / y, (x, y) => x / y);
        }

        public static double[] DivideSIMD(this double[] a, double value)
        {
            return Combine(a, value, (x, y) => x / y, (x, y) => x / y);
        }

        private static double[] Combine(double[] a, double[] b, Func<Vector<double>, Vector<double>, Vector<double>> vector, Func<double, double, double> scalar)
        {
            if (a.Length != b.Length)
                throw new ArgumentException("The arrays differ in length.");
            var result = new double[a.Length];
            var width = Vector<double>.Count;
            var i = 0;
            for (; i <= a.Length - width; i += width)
                vector(new Vector<double>(a, i), new Vector<double>(b, i)).CopyTo(result, i);
            for (; i < a.Length; i++)
                result[i] = scalar(a[i], b[i]);
            return result;
        }

        private static double[] Combine(double[] a, double value, Func<Vector<double>, Vector<double>, Vector<double>> vector, Func<double, double, double> scalar)
        {
            var result = new double[a.Length];
            var width = Vector<double>.Count;
            var v = new Vector<double>(value);
            var i = 0;
            for (; i <= a.Length - width; i += width)
                vector(new Vector<double>(a, i), v).CopyTo(result, i);
            for (; i < a.Length; i++)
                result[i] = scalar(a[i], value);
            return result;
        }

        #endregion
    }
}
