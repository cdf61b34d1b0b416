/*
 * Fits a line through the origin to paired x and y values with RANSAC, fitting least squares to
 * random samples of ten points and scoring each candidate by how many points it explains. The
 * fitting delegate builds candidates and the distance delegate picks their inliers; the chosen
 * model returns with its inlier indices.
 */
using Accord.MachineLearning;
using Accord.Math;
using Accord.Statistics.Models.Regression.Linear;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriRia.Processing.Utility
{
   public static class RansacHelper
    {
        public static (TransformBase<double, double> regression, int[] inlierIndices) FitRobustRegression(
          double[] x,
          double[] y,
          double errorThreshold = 3.0)
        {
            var maxIterations = 1000;
            var sampleSize = 10;
            var probability = 0.95;

            var ransac = new RANSAC<SimpleLinearRegression>(sampleSize)
            {
                // the probability of a sample set containing only inliers, between 0-1
                Probability = probability,
                Threshold = errorThreshold,
                MaxEvaluations = maxIterations,
                Fitting = delegate (int[] sample)
                {
                    // With UseIntercept off, each fitted model is y = slope * x.
                    var teacher = new OrdinaryLeastSquares() { IsRobust = true, UseIntercept = false };
                    return teacher.Learn(x.Get(sample), y.Get(sample));
                },
                Distances = delegate (SimpleLinearRegression r, double threshold)
                {
                    List<int> inliers = new List<int>();
                    // This loops over y's length but indexes x, so x must be at least as long as
                    // y.
                    for (int i = 0; i < y.Length; i++)
                    {
                        double err = r.Transform(x[i]) - y[i];
                        // The squared residual is compared with the threshold, so the default 3.0
                        // admits residuals under about 1.73: 1.5 gives 2.25 and counts, 2 gives 4
                        // and does not.
                        if (err * err < threshold)
                        {
                            inliers.Add(i);
                        }
                    }

                    return inliers.ToArray();
                }
            };

            int[] inliers;
            var regression = ransac.Compute(x.Length, out inliers);

            return (regression, inliers);
        }

    }

    public class NoKeyPointsException : Exception
    {
        public NoKeyPointsException(string msg) : base(msg)
        {
        }
    }
}
