using Accord;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HXApp.Core.Utility
{
    // Implementation of the consensus methods for TModel
    // From https://accord-framework.net/intro.html
    public class GeneralizedSAC<TModel>
        where TModel : class
    {

        public int TrialsPerformed { get; protected set; }

        public int MaxTrials { get; set; }

        public int MinimumTrials { get; set; }

        public int MaxSubSamplingAttempts { get; set; }

        public int MinimumSubSampleSize { get; set; }

        public double Probability { get; set; }

        /// <summary>
        /// Consensus fit over indices 0..size-1. FitModel, ModelLoss and Sample must be set; the
        /// other delegates are optional. Lower loss is better.
        /// </summary>
        public virtual TModel Fit(int size)
        {
            TModel bestFit = null;
            double bestLoss = 0;

            // The subsample never exceeds the data, so with size 2 and MinimumSubSampleSize 3 each
            // sample has 2 indices.
            int s = System.Math.Min(size, MinimumSubSampleSize);

            double maxTrials = MaxTrials;
            TrialsPerformed = 0;

            // MinimumTrials keeps the loop going even after CalculateK shrinks maxTrials below it.
            while (TrialsPerformed < maxTrials || TrialsPerformed < MinimumTrials)
            {
                TModel model = null;

                // 1. Create a random sampling of control points
                for (
                    int attemptCount = 0;
                    model == null && attemptCount < MaxSubSamplingAttempts;
                    attemptCount++)
                {
                    int[] sample = Sample(s, size);

                    // Checks if the sample is non-degenerated (in other words, non-singular)
                    if (IsSampleDegenerate != null && IsSampleDegenerate(sample))
                    {
                        continue;
                    }

                    // We have found an adequate sample. Fit a model to it
                    model = FitModel(sample);
                }

                // After MaxSubSamplingAttempts degenerate or unfittable samples in one trial, the
                // whole fit aborts.
                if (model == null)
                {
                    throw new ConvergenceException("A model could not be inferred from the data points");
                }

                // 2. Test the remaining points against the model and gather a consensus

                var (inliers, loss) = ModelLoss(model);

                // A rejected model still counts as a trial, so rejection cannot loop forever while
                // trials are bounded. An empty inlier set skips the check.
                if (inliers != null && inliers.Any() && IsModelOK != null && !IsModelOK(model, inliers, loss))
                {
                    TrialsPerformed++;
                    continue;
                }

                // 3. if the consensus set is large enough, we may have found a better model
                if (bestFit == null || loss < bestLoss)
                {
                    bestFit = model;
                    bestLoss = loss;
                    // Each better model re-estimates the trial budget from its inlier ratio.
                    maxTrials = CalculateK(inliers, size);
                }
                else if (System.Math.Abs(loss - bestLoss) < 0.0001)
                {
                    // If there is a conflict (the same consensus for both models) break it using the TieBreak function
                    if (TieBreakLoss != null)
                    {
                        double lossBest = TieBreakLoss(bestFit);
                        double lossModel = TieBreakLoss(model);

                        if (lossModel < lossBest)
                        {
                            bestFit = model;
                            bestLoss = loss;
                            maxTrials = CalculateK(inliers, size);
                        }
                    }
                }
                TrialsPerformed++;
            }

            return bestFit;
        }

        /// <summary>
        ///   Calculates the minimum number of iterations required so <c>p%</c>
        ///   of all samples are noise-free with a certainty of <c>alpha</c>.
        /// </summary>
        ///
        public virtual double CalculateK(int[] inliers, int size)
        {
            // The probability that a point is part of the dataset that fits
            // the model adequately (an inlier)
            double w = ((double)inliers.Length) / size;

            // The probability that a sample contains at least one outlier
            double probabilityPointOutlier = 1 - System.Math.Pow(w, MinimumSubSampleSize);

            // When every point is an inlier the base is zero. Clamping to float.Epsilon gives a
            // tiny positive budget instead of log(0).
            if (System.Math.Abs(probabilityPointOutlier) < float.Epsilon)
            {
                probabilityPointOutlier = float.Epsilon;
            }

            return System.Math.Log(1.0 - Probability) / System.Math.Log(probabilityPointOutlier);
        }

        public System.Func<int[], bool> IsSampleDegenerate { get; set; }
        public System.Func<TModel, int[], double, bool> IsModelOK { get; set; }
        public System.Func<int[], TModel> FitModel { get; set; }
        public System.Func<TModel, (int[] inliers, double)> ModelLoss { get; set; }
        public System.Func<TModel, double> TieBreakLoss { get; set; }
        public System.Func<int, int, int[]> Sample { get; set; } = (a, b) => Accord.Math.Vector.Sample(a, b);

        /// <summary>
        /// MSAC loss: each distance is capped at threshold, so outliers add a constant penalty. A
        /// point exactly at threshold counts toward loss but not as an inlier.
        /// </summary>
        public static System.Func<TModel, (int[], double)> MSACLossFunc(double[] distances, double threshold)
        {
            return (m) =>
            {
                double loss = 0;

                var inliers = new List<int>();

                // For each data sample
                for (int i = 0; i < distances.Length; i++)
                {
                    // Add to the overall loss of this model
                    loss += System.Math.Min(distances[i], threshold);

                    // If the data is "close enough" to the model, consider it
                    // as an inlier. Otherwise, it is considered as an outlier.
                    if (distances[i] < threshold)
                    {
                        inliers.Add(i);
                    }
                }

                return (inliers.ToArray(), loss);
            };
        }
    }
}
