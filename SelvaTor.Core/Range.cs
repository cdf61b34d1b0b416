using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SelvaTor.Core
{
    /// <summary>
    /// A closed interval [Minimum, Maximum] (retention time, m/z, residue numbers, ...).
    /// </summary>
    [DataContract]
    public class Range : IComparable<Range>, IComparable
    {
        public Range()
        {
        }

        public Range(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        [DataMember(Order = 0)]
        public double Minimum { get; set; }

        [DataMember(Order = 1)]
        public double Maximum { get; set; }

        public double Length => Maximum - Minimum;

        public double Center => (Minimum + Maximum) / 2d;

        public bool ContainsValue(double value)
        {
            return value >= Minimum && value <= Maximum;
        }

        /// <summary>
        /// Whether the two ranges share at least one value.
        /// </summary>
        public bool OverlapsRange(Range other)
        {
            return other != null && other.Minimum <= Maximum && other.Maximum >= Minimum;
        }

        public int CompareTo(Range other)
        {
            if (other == null) return 1;
            var c = Minimum.CompareTo(other.Minimum);
            return c != 0 ? c : Maximum.CompareTo(other.Maximum);
        }

        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as Range);
        }

        public override bool Equals(object obj)
        {
            return obj is Range other && other.Minimum.Equals(Minimum) && other.Maximum.Equals(Maximum);
        }

        public override int GetHashCode()
        {
            return Minimum.GetHashCode() * 397 ^ Maximum.GetHashCode();
        }

        public override string ToString()
        {
            return $"{Minimum} - {Maximum}";
        }

        /// <summary>
        /// Sorts the ranges and joins every two whose gap (next minimum minus current maximum) is at
        /// most <paramref name="maximumGap"/>. Returns a new list; the input is left as it is.
        /// </summary>
        public static IList<Range> MergeRanges(IList<Range> ranges, double maximumGap)
        {
            var result = new List<Range>();
            if (ranges == null) return result;
            Range current = null;
            foreach (var range in ranges.Where(r => r != null).OrderBy(r => r.Minimum).ThenBy(r => r.Maximum))
            {
                if (current == null)
                {
                    current = new Range(range.Minimum, range.Maximum);
                }
                else if (range.Minimum - current.Maximum <= maximumGap)
                {
                    current.Maximum = Math.Max(current.Maximum, range.Maximum);
                }
                else
                {
                    result.Add(current);
                    current = new Range(range.Minimum, range.Maximum);
                }
            }

            if (current != null) result.Add(current);
            return result;
        }

        /// <summary>
        /// Joins ranges that overlap or touch.
        /// </summary>
        public static IList<Range> MergeOverlappingRanges(IList<Range> ranges)
        {
            return MergeRanges(ranges, 0);
        }

        /// <summary>
        /// Adds a range to a set of ranges and merges the overlaps.
        /// </summary>
        public static IList<Range> AddAndMerge(IList<Range> ranges, Range range)
        {
            var all = ranges == null ? new List<Range>() : ranges.ToList();
            all.Add(range);
            return MergeOverlappingRanges(all);
        }

        /// <summary>
        /// Removes the span of <paramref name="range"/> from a set of ranges: ranges inside it are
        /// dropped, ranges crossing it are cut, and a range around it is split in two.
        /// </summary>
        public static IList<Range> RemoveAndMerge(IList<Range> ranges, Range range)
        {
            var result = new List<Range>();
            foreach (var r in MergeOverlappingRanges(ranges))
            {
                if (r.Maximum < range.Minimum || r.Minimum > range.Maximum)
                {
                    result.Add(r);
                    continue;
                }

                if (r.Minimum < range.Minimum)
                    result.Add(new Range(r.Minimum, range.Minimum));
                if (r.Maximum > range.Maximum)
                    result.Add(new Range(range.Maximum, r.Maximum));
            }

            return result;
        }
    }
}
