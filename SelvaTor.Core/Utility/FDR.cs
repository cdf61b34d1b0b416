using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SelvaTor.Core.Utility
{
    /// <summary>
    /// Target-decoy false discovery rates: a decoy scoring at or above a threshold stands for one
    /// false target at or above it.
    /// </summary>
    public static class LinearFDR
    {
        /// <summary>
        /// The target scores and the decoy scores, each sorted ascending.
        /// </summary>
        public static (List<double>, List<double>) ScoreSort<T>(IEnumerable<T> items, Func<T, double> scoreSelector, Func<T, bool> decoySelector)
        {
            var targets = new List<double>();
            var decoys = new List<double>();
            foreach (var item in items)
                (decoySelector(item) ? decoys : targets).Add(scoreSelector(item));
            targets.Sort();
            decoys.Sort();
            return (targets, decoys);
        }

        /// <summary>
        /// The number of decoy scores at or above the item's score over
        /// <paramref name="targetCount"/>, at most 1 (1 when there are no targets).
        /// </summary>
        public static double CalculateQ<T>(T item, int targetCount, IList<double> decoyScores, Func<T, double> scoreSelector)
        {
            return Ratio(CountAtOrAbove(decoyScores, scoreSelector(item)), targetCount);
        }

        /// <summary>
        /// As <see cref="CalculateQ{T}"/> for a local estimate: the scores at or above the item's
        /// score over <paramref name="trueCount"/>, the number of targets at or above it.
        /// </summary>
        public static double CalculateLocalQ<T>(T item, int trueCount, IList<double> scores, Func<T, double> scoreSelector)
        {
            return Ratio(CountAtOrAbove(scores, scoreSelector(item)), trueCount);
        }

        /// <summary>
        /// q-values: walking from the best score down, FDR = decoys / targets seen so far; the q of
        /// an item is the lowest FDR at its score or any worse one. Returns (q, item) for every item.
        /// </summary>
        public static IEnumerable<(double, T)> GetQValues<T>(this IList<T> items, Func<T, bool> decoySelector, Func<T, double> scoreSelector, bool higherIsBetter = true)
        {
            var fdr = RawFdr(items, decoySelector, scoreSelector, higherIsBetter);
            var q = new double[fdr.Count];
            var min = double.MaxValue;
            for (var i = fdr.Count - 1; i >= 0; i--)
            {
                min = Math.Min(min, fdr[i].Item1);
                q[i] = min;
            }

            return fdr.Select((t, i) => (q[i], t.Item2)).ToList();
        }

        /// <summary>
        /// The FDR at each item's own score (decoys / targets at or above it), not made monotonic.
        /// </summary>
        public static IEnumerable<(double, T)> GetLocalQValues<T>(this IList<T> items, Func<T, bool> decoySelector, Func<T, double> scoreSelector, ParallelOptions po = null)
        {
            return RawFdr(items, decoySelector, scoreSelector, true);
        }

        /// <summary>
        /// The score at which targets start to outnumber decoys: the scores are put into bins, and
        /// from the bin holding most decoys upward the first bin with more targets than decoys gives
        /// its lower edge.
        /// </summary>
        public static double FindErrorCrossover<T>(IList<T> items, Func<T, bool> decoySelector, Func<T, double> scoreSelector, ParallelOptions po = null)
        {
            var scored = items.Select(x => (score: scoreSelector(x), decoy: decoySelector(x))).Where(t => !double.IsNaN(t.score)).ToList();
            if (scored.Count == 0) return double.NaN;
            double min = scored.Min(t => t.score), max = scored.Max(t => t.score);
            if (max <= min) return min;
            var bins = Math.Max(10, (int)Math.Sqrt(scored.Count));
            var width = (max - min) / bins;
            var decoys = new int[bins];
            var targets = new int[bins];
            foreach (var (score, decoy) in scored)
            {
                var bin = Math.Min(bins - 1, (int)((score - min) / width));
                if (decoy) decoys[bin]++;
                else targets[bin]++;
            }

            var peak = Array.IndexOf(decoys, decoys.Max());
            for (var bin = peak; bin < bins; bin++)
                if (targets[bin] > decoys[bin])
                    return min + bin * width;
            return max;
        }

        internal static int CountAtOrAbove(IList<double> ascending, double score)
        {
            if (ascending == null || ascending.Count == 0) return 0;
            var index = SearchUtility.BinarySearch(ascending, score, NotFoundSearchOption.NextHigherScanOrValueToRight);
            return index < 0 ? 0 : ascending.Count - index;
        }

        internal static double Ratio(double numerator, int denominator)
        {
            return denominator <= 0 ? 1d : Math.Min(1d, numerator / denominator);
        }

        private static List<(double, T)> RawFdr<T>(IList<T> items, Func<T, bool> decoySelector, Func<T, double> scoreSelector, bool higherIsBetter)
        {
            var ordered = higherIsBetter ? items.OrderByDescending(scoreSelector).ToList() : items.OrderBy(scoreSelector).ToList();
            var result = new List<(double, T)>(ordered.Count);
            int decoys = 0, targets = 0;
            // Items with equal scores share the FDR of the whole tie.
            for (var i = 0; i < ordered.Count;)
            {
                var j = i;
                var score = scoreSelector(ordered[i]);
                while (j < ordered.Count && scoreSelector(ordered[j]).Equals(score))
                {
                    if (decoySelector(ordered[j])) decoys++;
                    else targets++;
                    j++;
                }

                var fdr = Ratio(decoys, targets);
                for (; i < j; i++)
                    result.Add((fdr, ordered[i]));
            }

            return result;
        }
    }

    /// <summary>
    /// False discovery rates for pairs (cross-linked dimers): target-decoy pairs (TD) hold both
    /// false pairs with one decoy side and, counted twice, false pairs with two; decoy-decoy pairs
    /// (DD) stand for the latter, so FDR = (TD - DD) / TT.
    /// </summary>
    public static class DimerFDR
    {
        /// <summary>
        /// Target-target, decoy-decoy and target-decoy scores, each sorted ascending.
        /// </summary>
        public static (List<double>, List<double>, List<double>) ScoreSort<T>(IEnumerable<T> items, Func<T, double> scoreSelector, Func<T, bool> ddSelector, Func<T, bool> tdSelector)
        {
            var tt = new List<double>();
            var dd = new List<double>();
            var td = new List<double>();
            foreach (var item in items)
            {
                if (ddSelector(item)) dd.Add(scoreSelector(item));
                else if (tdSelector(item)) td.Add(scoreSelector(item));
                else tt.Add(scoreSelector(item));
            }

            tt.Sort();
            dd.Sort();
            td.Sort();
            return (tt, dd, td);
        }

        /// <summary>
        /// (TD - DD) at or above the item's score over <paramref name="targetCount"/>, between 0 and
        /// 1 (1 when there are no targets).
        /// </summary>
        public static double CalculateQ<T>(T item, int targetCount, IList<double> ddScores, IList<double> tdScores, Func<T, double> scoreSelector)
        {
            var score = scoreSelector(item);
            var falseCount = Math.Max(0, LinearFDR.CountAtOrAbove(tdScores, score) - LinearFDR.CountAtOrAbove(ddScores, score));
            return LinearFDR.Ratio(falseCount, targetCount);
        }

        /// <summary>
        /// q-values from the dimer FDR, walking from the best score, made monotonic as in
        /// <see cref="LinearFDR.GetQValues{T}"/>. Returns (q, item) for every item.
        /// </summary>
        public static IEnumerable<(double, T)> GetQValues<T>(ParallelOptions po, IList<T> items, Func<T, bool> ddSelector, Func<T, bool> tdSelector, Func<T, double> scoreSelector, bool higherIsBetter = true)
        {
            var ordered = higherIsBetter ? items.OrderByDescending(scoreSelector).ToList() : items.OrderBy(scoreSelector).ToList();
            var fdr = new double[ordered.Count];
            int dd = 0, td = 0, tt = 0;
            for (var i = 0; i < ordered.Count;)
            {
                var j = i;
                var score = scoreSelector(ordered[i]);
                while (j < ordered.Count && scoreSelector(ordered[j]).Equals(score))
                {
                    if (ddSelector(ordered[j])) dd++;
                    else if (tdSelector(ordered[j])) td++;
                    else tt++;
                    j++;
                }

                var value = LinearFDR.Ratio(Math.Max(0, td - dd), tt);
                for (; i < j; i++)
                    fdr[i] = value;
            }

            var min = double.MaxValue;
            for (var i = fdr.Length - 1; i >= 0; i--)
            {
                min = Math.Min(min, fdr[i]);
                fdr[i] = min;
            }

            return ordered.Select((item, i) => (fdr[i], item)).ToList();
        }
    }
}
