using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Statistics.Models.Regression.Linear;
using SelvaTor.Core.Domain;

namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        /// <summary>
        /// Unweighted least-squares line through the subsample's points; null when it cannot be
        /// fitted.
        /// </summary>
        private SimpleLinearRegression FitByNonWeightedOLS(double[] x, double[] y, double[] w, double threshold, int[] subsample)
        {
            try
            {
                return new OrdinaryLeastSquares { UseIntercept = true }.Learn(subsample.Select(i => x[i]).ToArray(), subsample.Select(i => y[i]).ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// MSAC loss of a line: a point within the threshold is an inlier and costs its weighted
        /// squared residual, any other point costs the squared threshold.
        /// </summary>
        private (int[] inliers, double loss) ModelLossForPoints(SimpleLinearRegression model, double[] x, double[] y, double[] w, double threshold)
        {
            var inliers = new List<int>();
            var loss = 0.0;
            for (var i = 0; i < x.Length; i++)
            {
                var residual = Math.Abs(y[i] - model.Transform(x[i]));
                if (residual <= threshold)
                {
                    inliers.Add(i);
                    loss += w[i] * residual * residual;
                }
                else
                {
                    loss += threshold * threshold;
                }
            }

            return (inliers.ToArray(), loss);
        }

        /// <summary>
        /// Retention time of the most intense point of a chromatogram; NaN when it is empty.
        /// </summary>
        private static double ApexRT(IXYData xic)
        {
            var apex = -1;
            for (var i = 0; i < xic.Count; i++)
            {
                if (apex < 0 || xic.YValues[i] > xic.YValues[apex])
                    apex = i;
            }

            return apex < 0 ? double.NaN : xic.XValues[apex];
        }
    }
}
