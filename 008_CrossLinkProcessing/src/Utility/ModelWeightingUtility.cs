/*
 * Combines a match's overall, site and weaker-peptide scores into one value through fixed linear
 * models.
 */
using System;
using System.Linq;
using Accord.Math;
using Accord.Statistics.Analysis;
using Accord.Statistics.Models.Regression.Linear;
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using Newtonsoft.Json;

namespace CrossLink.Processing.Utility
{
    /// <summary>
    /// Linear model: the dot product of a score vector with weights M, plus intercept B; the
    /// three-score overload supplies exactly three values.
    /// </summary>
    public struct MLR
    {
        public double[] M;

        public double B;

        public double Transform(double score, double siteScore, double minAB)
        {
            return Transform(new[] { score, siteScore, minAB });
        }

        public double Transform(double[] scores)
        {
            return Matrix.Dot(scores, M) + B;
        }
    }

    public static class PrecomuptedCSMLDA
    {
        public static MLR BeveridgeGroundTruth = new MLR
        {
            B = 0.36817925076042163,
            M = new double[] { -0.00282398, 0.00999099, 0.01941434 }
        };

        public static MLR FromMSSLabels = new MLR
        {
            B = 0.4704783137658746,
            M = new double[] { -0.0019125, 0.00913341, 0.01493983 }
        };

        public static double Transform(RunResult rr)
        {
            const double HTT_PENALTY = 0.67;

            // Matches without a beta peptide, and homotypic inter-links, get their weaker-peptide
            // score scaled by 0.67.
            double a = (rr.LinkedPeptide.BetaPeptide == null || rr.LinkedPeptide.IsHomotypicInterLink) ? HTT_PENALTY : 1;

            double ground_truth = FromMSSLabels.Transform(rr.Score, rr.BestSiteScore, Math.Min(rr.AlphaScore, rr.BetaScore) * a);
            double target = BeveridgeGroundTruth.Transform(rr.Score, rr.BestSiteScore, Math.Min(rr.AlphaScore, rr.BetaScore) * a);

            double v = ground_truth * ground_truth;
            // Returns |g|^1.32 + g for the FromMSSLabels output g; for example, g = 1 gives 2 and
            // g = 0 gives 0.
            return (Math.Pow(v, 0.66) + ground_truth);
        }
    }

}
