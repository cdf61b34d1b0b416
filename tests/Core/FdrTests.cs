namespace SelvaTor.Tests.Core
{
    using System.Linq;
    using SelvaTor.Core.Utility;
    using Xunit;

    public class FdrTests
    {
        [Fact]
        public void QValuesCountDecoysAboveEachScoreAndNeverRiseTowardBetterScores()
        {
            // Scores with decoy flags, best first: T T D T D T.
            var items = new[] { (10.0, false), (9.0, false), (8.0, true), (7.0, false), (6.0, true), (5.0, false) };

            var q = LinearFDR.GetQValues(items, t => t.Item2, t => t.Item1).ToDictionary(t => t.Item2.Item1, t => t.Item1);

            Assert.Equal(0, q[10.0]);
            Assert.Equal(1d / 3, q[7.0], 10);
            // The raw FDR at 8 is 1/2, but a worse score reaches 1/3, which is what q keeps.
            Assert.Equal(1d / 3, q[8.0], 10);
            Assert.Equal(0.5, q[5.0], 10);

            var (targets, decoys) = LinearFDR.ScoreSort(items, t => t.Item1, t => t.Item2);
            Assert.Equal(new[] { 5d, 7, 9, 10 }, targets);
            Assert.Equal(0.25, LinearFDR.CalculateQ((7.0, false), targets.Count, decoys, t => t.Item1));
        }

        [Fact]
        public void DimerFdrSubtractsDecoyDecoyFromTargetDecoyPairs()
        {
            // kind: 0 target-target, 1 decoy-decoy, 2 target-decoy.
            var items = new[] { (10.0, 0), (9.0, 2), (8.0, 0), (7.0, 2), (6.0, 1), (5.0, 0), (4.0, 0) };
            var (tt, dd, td) = DimerFDR.ScoreSort(items, t => t.Item1, t => t.Item2 == 1, t => t.Item2 == 2);

            Assert.Equal(0.5, DimerFDR.CalculateQ((7.0, 2), 4, dd, td, t => t.Item1));
            // Below the decoy-decoy pair at 6 one of the two target-decoy pairs is taken back.
            Assert.Equal(0.25, DimerFDR.CalculateQ((4.0, 0), 4, dd, td, t => t.Item1));
            Assert.Equal(0.0, DimerFDR.CalculateQ((11.0, 0), 4, dd, td, t => t.Item1));
        }
    }
}
