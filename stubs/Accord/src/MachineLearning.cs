// Stands in for Accord.NET's Accord.MachineLearning (TransformBase and RANSAC); the library is not
// served here. Only the members the tree calls.
namespace Accord.MachineLearning
{
    using System;
    using System.Linq;

    /// <summary>
    /// A learned model that maps one input to one output.
    /// </summary>
    public abstract class TransformBase<TInput, TOutput>
    {
        public abstract TOutput Transform(TInput input);
    }

    /// <summary>
    /// Random sample consensus: fits models to random subsets of the given number of points and keeps the one
    /// with the most inliers (points whose distance is within Threshold, as Distances reports).
    /// The number of trials shrinks as the inlier ratio of the best model grows, so that with
    /// Probability at least one subset was free of outliers; it never exceeds MaxEvaluations.
    /// </summary>
    public class RANSAC<TModel> where TModel : class
    {
        /// <summary>
        /// Draws of unfittable subsets allowed in one trial before giving up.
        /// </summary>
        private const int MaxSamplings = 100;

        private readonly int _samples;

        public RANSAC(int samples)
        {
            _samples = samples;
        }

        public double Threshold { get; set; }

        public double Probability { get; set; } = 0.99;

        public int MaxEvaluations { get; set; } = 1000;

        public Func<int[], TModel> Fitting { get; set; }

        public Func<TModel, double, int[]> Distances { get; set; }

        public TModel Compute(int size, out int[] inliers)
        {
            if (size < _samples)
            {
                throw new ArgumentException("There are fewer points than one sample needs.", nameof(size));
            }

            TModel best = null;
            int[] bestInliers = null;
            double trials = MaxEvaluations;
            for (int count = 0; count < trials && count < MaxEvaluations; count++)
            {
                TModel model = null;
                for (int s = 0; model == null && s < MaxSamplings; s++)
                {
                    model = Fitting(Accord.Math.Vector.Sample(_samples, size));
                }

                if (model == null)
                {
                    throw new ConvergenceException("A model could not be inferred from the data points");
                }

                var current = Distances(model, Threshold) ?? new int[0];
                if (bestInliers == null || current.Length > bestInliers.Length)
                {
                    best = model;
                    bestInliers = current;

                    // Trials needed so a clean subset is drawn with the given probability.
                    var w = (double)current.Length / size;
                    var pOutlier = 1 - System.Math.Pow(w, _samples);
                    trials = pOutlier < float.Epsilon ? 0
                        : pOutlier >= 1 ? MaxEvaluations
                        : System.Math.Log(1 - Probability) / System.Math.Log(pOutlier);
                }
            }

            inliers = bestInliers ?? new int[0];
            return best;
        }
    }
}
