/*
 * Pairs one item of each generic type with three jagged three-level arrays of doubles, which start
 * empty rather than null. Left and Right read and write the same two values as Selected and
 * Competitor.
 */
namespace CrossLink.Core.Domain
{
    public class PairwiseClamTensor<TItem, TCompetitor>
    {
        public PairwiseClamTensor(TItem context, TCompetitor comparison)
        {
            Selected = context;
            Competitor = comparison;
            Weights = new double[][][] {};
            Ratios = new double[][][] {};
            Distances = new double[][][] {};
        }
        public TItem Selected { get; set; }
        public TCompetitor Competitor { get; set; }
        public double[][][] Weights { get; set; }
        public double[][][] Ratios { get; set; }
        public double[][][] Distances { get; set; }
        public TItem Left { get => Selected; set => Selected = value; }
        public TCompetitor Right { get => Competitor; set => Competitor = value; }
    }
}
