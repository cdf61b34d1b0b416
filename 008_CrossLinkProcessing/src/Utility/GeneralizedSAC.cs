/*
 * Runs a generic RANSAC/MSAC-style robust fit. Callers plug in delegates that draw index subsets,
 * fit a model to a subset, and score that model against all points. Fit repeatedly samples and
 * keeps the lowest-loss accepted model. The trial budget starts at MaxTrials and is recomputed by
 * CalculateK whenever a better model is kept, while MinimumTrials sets a floor. FitModel and
 * ModelLoss are invoked without null checks, so they must be set before Fit. MSACLossFunc builds a
 * truncated-distance ModelLoss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using Accord.Statistics.Analysis;

namespace CrossLink.Processing.Utility
{
    public class GeneralizedSAC<TModel> where TModel : class
    {
        public int TrialsPerformed { get; protected set; }

        public int MaxTrials { get; set; }

        public int MinimumTrials { get; set; }

        public int MaxSubSamplingAttempts { get; set; }

        public int MinimumSubSampleSize { get; set; }

        public double Probability { get; set; }

        public virtual TModel Fit(int size)
        {
            var MinimalSolution = default(TModel);
            double MinimalLoss = 0;
            // When fewer points exist than MinimumSubSampleSize, the sample shrinks to all of
            // them.
            int subSampleSize = Math.Min(size, MinimumSubSampleSize);
            double K = MaxTrials;
            TrialsPerformed = 0;

            // Loops until both the adaptive bound K and MinimumTrials are reached; until a model
            // is accepted, K stays at MaxTrials.
            while (TrialsPerformed < K || TrialsPerformed < MinimumTrials)
            {
                TModel Solution = default(TModel);

                // Redraws up to MaxSubSamplingAttempts times, skipping subsets flagged degenerate
                // and retrying while FitModel returns null; if every attempt fails, the throw
                // below ends Fit.
                for (int i = 0; Solution == null && i < MaxSubSamplingAttempts; i++)
                {
                    var indices = Sample(subSampleSize, size);

                    // Check if a solution can be built from this subset
                    if (IsSampleDegenerate?.Invoke(indices) == true)
                        continue;

                    Solution = FitModel(indices);
                }

                if (Solution == null)
                    throw new Accord.ConvergenceException("A model could not be inferred from the data points");

                var (inliers, model_loss) = ModelLoss(Solution);

                // A solution needs at least one inlier; it is then accepted unless IsModelOK
                // rejects it.
                if (inliers != null && inliers.Any() && IsModelOK?.Invoke(Solution, inliers, model_loss) != false)
                {
                    if (MinimalSolution == null || model_loss < MinimalLoss)
                    {
                        MinimalSolution = Solution;
                        MinimalLoss = model_loss;
                        K = CalculateK(inliers, size);
                    }
                    else
                    if (System.Math.Abs(model_loss - MinimalLoss) < 1e-4 && TieBreakLoss != null)
                    {
                        var O1 = TieBreakLoss(MinimalSolution);
                        var O2 = TieBreakLoss(Solution);
                        if (O2 < O1)
                        {
                            MinimalSolution = Solution;
                            MinimalLoss = model_loss;
                            K = CalculateK(inliers, size);
                        }
                    }
                }

                TrialsPerformed++;
            }

            // Null when no trial produced an accepted model.
            return MinimalSolution;
        }

        /// <summary>
        /// Adaptive trial count log(1-p)/log(1-w^n), with w the inlier fraction and n
        /// MinimumSubSampleSize: 50 inliers of 100, n=2 and Probability 0.99 give
        /// log(0.01)/log(0.75) ≈ 16 trials.
        /// </summary>
        public virtual double CalculateK(int[] inliers, int size)
        {
            double P_In = inliers.Length / (double)size;
            double P_Out = 1.0 - System.Math.Pow(P_In, MinimumSubSampleSize);
            // When every point is an inlier, P_Out is zero; clamping keeps the logarithm finite.
            // With Probability 0.99, K comes out near 0.045, so MinimumTrials alone then limits
            // the loop.
            if (System.Math.Abs(P_Out) < float.Epsilon)
                P_Out = float.Epsilon;
            return System.Math.Log(1.0 - Probability) / System.Math.Log(P_Out);
        }

        public Func<int[], bool> IsSampleDegenerate { get; set; }

        public Func<TModel, int[], double, bool> IsModelOK { get; set; }

        public Func<int[], TModel> FitModel { get; set; }

        public Func<TModel, (int[] Inliers, double Loss)> ModelLoss { get; set; }

        public Func<TModel, double> TieBreakLoss { get; set; }

        /// <summary>
        /// The default sampler draws sampleSize indices out of 0..totalSize-1 through Accord.
        /// </summary>
        public Func<int, int, int[]> Sample { get; set; } = (sampleSize, totalSize) => Accord.Math.Vector.Sample(sampleSize, totalSize);

        /// <summary>
        /// Each distance adds to the cost, capped at threshold, and indices strictly below
        /// threshold are inliers: distances {0.2, 1.5, 0.7} with threshold 1 cost 1.9 and give
        /// inliers {0, 2}.
        /// </summary>
        public static Func<TModel, (int[] Inliers, double Loss)> MSACLossFunc(double[] distances, double threshold)
        {
            return (TModel m) =>
            {
                double cost = 0;
                List<int> inliers = new List<int>();
                for (int i = 0; i < distances.Length; i++)
                {
                    cost += Math.Min(distances[i], threshold);
                    if (distances[i] < threshold)
                    {
                        inliers.Add(i);
                    }
                }

                return (inliers.ToArray(), cost);
            };
        }
    }
}
