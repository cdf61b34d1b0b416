using System;
using System.Collections.Generic;

namespace SelvaTor.Core.Utility
{
    /// <summary>
    /// What a binary search returns when the value is not in the list.
    /// </summary>
    public enum NotFoundSearchOption
    {
        /// <summary>-1.</summary>
        ReturnNegative,
        /// <summary>The index of the nearest value (ties go to the lower one).</summary>
        SelectNearest,
        /// <summary>The index of the largest value below, or -1 when every value is above.</summary>
        PreviousLowerScanOrValueToLeft,
        /// <summary>The index of the smallest value above, or -1 when every value is below.</summary>
        NextHigherScanOrValueToRight
    }

    public static class SearchUtility
    {
        /// <summary>
        /// Searches an ascending list. A value present more than once gives its first index.
        /// </summary>
        public static int BinarySearch(this IList<double> list, double value, NotFoundSearchOption option = NotFoundSearchOption.ReturnNegative)
        {
            return BinarySearch(list, value, Comparer<double>.Default, option);
        }

        public static int BinarySearch<T>(IList<T> list, T value, IComparer<T> comparer, NotFoundSearchOption option = NotFoundSearchOption.ReturnNegative)
        {
            if (list == null || list.Count == 0) return -1;
            comparer = comparer ?? Comparer<T>.Default;
            var lower = LowerBound(list, value, comparer);
            if (lower < list.Count && comparer.Compare(list[lower], value) == 0)
                return lower;

            switch (option)
            {
                case NotFoundSearchOption.PreviousLowerScanOrValueToLeft:
                    return lower - 1;
                case NotFoundSearchOption.NextHigherScanOrValueToRight:
                    return lower < list.Count ? lower : -1;
                case NotFoundSearchOption.SelectNearest:
                    if (lower == 0) return 0;
                    if (lower == list.Count) return list.Count - 1;
                    if (list is IList<double> doubles && value is double d)
                        return d - doubles[lower - 1] <= doubles[lower] - d ? lower - 1 : lower;
                    return lower - 1;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// The value of an ascending list nearest to <paramref name="value"/> (NaN for an empty list).
        /// </summary>
        public static double GetNearestNumber(this IList<double> list, double value)
        {
            var index = BinarySearch(list, value, NotFoundSearchOption.SelectNearest);
            return index < 0 ? double.NaN : list[index];
        }

        /// <summary>
        /// The items of an ascending list from <paramref name="lower"/> to <paramref name="upper"/>,
        /// both included.
        /// </summary>
        public static IEnumerable<T> GetRange<T>(this IList<T> sortedList, T lower, T upper, IComparer<T> comparer = null)
        {
            comparer = comparer ?? Comparer<T>.Default;
            if (sortedList == null) yield break;
            for (var i = LowerBound(sortedList, lower, comparer); i < sortedList.Count && comparer.Compare(sortedList[i], upper) <= 0; i++)
                yield return sortedList[i];
        }

        /// <summary>
        /// The first index whose item is not below <paramref name="value"/> (Count when none).
        /// </summary>
        private static int LowerBound<T>(IList<T> list, T value, IComparer<T> comparer)
        {
            int low = 0, high = list.Count;
            while (low < high)
            {
                var middle = low + (high - low) / 2;
                if (comparer.Compare(list[middle], value) < 0)
                    low = middle + 1;
                else
                    high = middle;
            }

            return low;
        }
    }
}
