/*
 * Checks Range merging and removal and the BinarySearch extension's answers for missing values;
 * each range step feeds the next.
 */
namespace SelvaTor.Tests.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using SelvaTor.Core;
    using SelvaTor.Core.Utility;
    using Xunit;

    public class RangeAndSearchTests
    {
        private static IEnumerable<(double, double)> Spans(IEnumerable<Range> ranges) => ranges.Select(r => (r.Minimum, r.Maximum));

        [Fact]
        public void RangesMergeAcrossTheAllowedGapAndRemovingSplitsThem()
        {
            // Given out of order: results come back sorted by Minimum, so (1, 8) leads.
            var ranges = new List<Range> { new Range(10, 12), new Range(1, 5), new Range(6, 8) };

            // Residues 1-5 and 6-8 touch within a gap of 1; 10-12 stays apart.
            Assert.Equal(new[] { (1d, 8d), (10d, 12d) }, Spans(Range.MergeRanges(ranges, 1)));
            Assert.Equal(3, Range.MergeOverlappingRanges(ranges).Count);

            // 7-11 bridges 6-8 and 10-12 into 6-12, yet 1-5 stays separate, so adding does not
            // join across the gap of 1 used above.
            var added = Range.AddAndMerge(ranges, new Range(7, 11));
            Assert.Equal(new[] { (1d, 5d), (6d, 12d) }, Spans(added));

            // Removing 8-9 from 6-12 keeps both cut ends, giving 6-8 and 9-12.
            var removed = Range.RemoveAndMerge(added, new Range(8, 9));
            Assert.Equal(new[] { (1d, 5d), (6d, 8d), (9d, 12d) }, Spans(removed));
        }

        [Fact]
        public void BinarySearchAnswersMissingValuesByTheOption()
        {
            IList<double> values = new List<double> { 1, 2, 2, 4 };

            Assert.Equal(1, values.BinarySearch(2));
            Assert.Equal(-1, values.BinarySearch(3));
            // 3 lies between index 2 (value 2) and index 3 (value 4); the option picks the side.
            Assert.Equal(2, values.BinarySearch(3, NotFoundSearchOption.PreviousLowerScanOrValueToLeft));
            Assert.Equal(3, values.BinarySearch(3, NotFoundSearchOption.NextHigherScanOrValueToRight));
            Assert.Equal(-1, values.BinarySearch(0.5, NotFoundSearchOption.PreviousLowerScanOrValueToLeft));
            Assert.Equal(-1, values.BinarySearch(5, NotFoundSearchOption.NextHigherScanOrValueToRight));
            // 3.6 is 0.4 from 4 and 1.6 from 2, so the nearest is index 3.
            Assert.Equal(3, values.BinarySearch(3.6, NotFoundSearchOption.SelectNearest));
            Assert.Equal(new[] { 2d, 2d, 4d }, SearchUtility.GetRange(values, 1.5, 4));
        }
    }
}
