// Stands in for Accord.NET's Accord.Statistics.Models.Regression.Linear (the library is not served
// here): SimpleLinearRegression, OrdinaryLeastSquares and PolynomialRegression, only the members
// the tree calls.
namespace Accord.Statistics.Models.Regression.Linear
{
    using System;
    using System.Linq;
    using Accord.MachineLearning;

    /// <summary>
    /// y = Slope * x + Intercept.
    /// </summary>
    public class SimpleLinearRegression : TransformBase<double, double>
    {
        public double Slope { get; set; }

        public double Intercept { get; set; }

        public override double Transform(double input) => Slope * input + Intercept;

        /// <summary>
        /// R^2 = 1 - SSres / SStot, optionally weighted; adjusted, it becomes
        /// 1 - (1 - R^2)(n - 1) / (n - 2) for the one predictor.
        /// </summary>
        public double CoefficientOfDetermination(double[] inputs, double[] outputs, bool adjust = false, double[] weights = null)
        {
            return Regression.CoefficientOfDetermination(this, inputs, outputs, 1, adjust, weights);
        }
    }

    /// <summary>
    /// y = Weights[0] x^Degree + ... + Weights[Degree-1] x + Intercept.
    /// </summary>
    public class PolynomialRegression : TransformBase<double, double>
    {
        public double[] Weights { get; set; } = new double[0];

        public double Intercept { get; set; }

        public int Degree => Weights.Length;

        public override double Transform(double input)
        {
            double y = 0;
            foreach (var w in Weights)
            {
                y = (y + w) * input;
            }

            return y + Intercept;
        }

        public double CoefficientOfDetermination(double[] inputs, double[] outputs, bool adjust = false, double[] weights = null)
        {
            return Regression.CoefficientOfDetermination(this, inputs, outputs, Degree, adjust, weights);
        }
    }

    /// <summary>
    /// Least-squares fit of a line, optionally weighted and optionally through the origin.
    /// </summary>
    public class OrdinaryLeastSquares
    {
        public bool UseIntercept { get; set; } = true;

        /// <summary>
        /// Solve by a decomposition that tolerates rank-deficient data. The closed form used here
        /// already gives the least-squares line whenever one exists, so the flag changes nothing.
        /// </summary>
        public bool IsRobust { get; set; }

        public SimpleLinearRegression Learn(double[] x, double[] y, double[] weights = null)
        {
            if (x.Length != y.Length || (weights != null && weights.Length != x.Length))
            {
                throw new DimensionMismatchException(nameof(y));
            }

            var w = weights ?? Enumerable.Repeat(1.0, x.Length).ToArray();
            if (!UseIntercept)
            {
                double sxy = 0, sxx = 0;
                for (int i = 0; i < x.Length; i++)
                {
                    sxy += w[i] * x[i] * y[i];
                    sxx += w[i] * x[i] * x[i];
                }

                return new SimpleLinearRegression { Slope = sxy / sxx, Intercept = 0 };
            }

            var sw = w.Sum();
            var mx = x.Select((v, i) => w[i] * v).Sum() / sw;
            var my = y.Select((v, i) => w[i] * v).Sum() / sw;
            double cxy = 0, cxx = 0;
            for (int i = 0; i < x.Length; i++)
            {
                cxy += w[i] * (x[i] - mx) * (y[i] - my);
                cxx += w[i] * (x[i] - mx) * (x[i] - mx);
            }

            var slope = cxy / cxx;
            return new SimpleLinearRegression { Slope = slope, Intercept = my - slope * mx };
        }
    }

    internal static class Regression
    {
        public static double CoefficientOfDetermination(TransformBase<double, double> model, double[] x, double[] y, int predictors, bool adjust, double[] weights)
        {
            if (x.Length != y.Length)
            {
                throw new DimensionMismatchException(nameof(y));
            }

            var w = weights ?? Enumerable.Repeat(1.0, x.Length).ToArray();
            var my = y.Select((v, i) => w[i] * v).Sum() / w.Sum();
            double ssRes = 0, ssTot = 0;
            for (int i = 0; i < x.Length; i++)
            {
                var e = y[i] - model.Transform(x[i]);
                ssRes += w[i] * e * e;
                ssTot += w[i] * (y[i] - my) * (y[i] - my);
            }

            var r2 = 1 - ssRes / ssTot;
            if (!adjust)
            {
                return r2;
            }

            int n = x.Length;
            return 1 - (1 - r2) * (n - 1) / (n - predictors - 1);
        }
    }
}
