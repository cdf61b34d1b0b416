using ObriRia.Processing.Algorithms;
using System.Collections.Concurrent;
using SelvaTor.Core.Utility;

namespace CrossLink.Processing.Algorithms
{
    /// <summary>
    /// Scoring helpers that forward to the OMSSA E-score with a precomputed q.
    /// </summary>
    public static class XLinkAlgorithm
    {
        /// <summary>
        /// Fraction returned compared to sum of poisson probabilities, actually produces a value equal to ln(Eab)
        /// </summary>
        public static double ExScore(bool majorPeakFiltering, int N, int y, int h, int v, int n, int l, double t, double m)
        {
            // q is C(n,l)/C(v,l). For example, n=4, v=6 and l=2 give 6/15 = 0.4.
            double q = MathUtility.BinomialCoefficient(n, l) / MathUtility.BinomialCoefficient(v, l); // We no longer discriminate between invalid and valid m/z's
            return EScore(majorPeakFiltering, N, y, h, v, q, t, m);
        }

        /// <summary>
        /// Uses q = 1, so no combinatorial penalty is applied.
        /// </summary>
        public static double EabScore(bool majorPeakFiltering, int N, int y, int h, int v, double t, double m)
        {
            return EScore(majorPeakFiltering, N, y, h, v, 1, t, m);
        }

        private static double EScore(bool majorPeakFiltering, int N, int y, int h, int v, double q, double t, double m)
        {
            return OMSSAAlgorithm.EScoreWithPrecalcq(majorPeakFiltering, N, y, h, v, q, t, m);
        }
    }
}
