// Stands in for Accord.NET's Accord.Math.Distances (the library is not served here): only the
// members the tree calls.
namespace Accord.Math.Distances
{
    using System;

    public class Cosine
    {
        /// <summary>
        /// x.y / (|x| |y|); 0 when either vector is all zeros.
        /// </summary>
        public double Similarity(double[] x, double[] y)
        {
            if (x.Length != y.Length)
            {
                throw new DimensionMismatchException("y");
            }

            double dot = 0, xx = 0, yy = 0;
            for (int i = 0; i < x.Length; i++)
            {
                dot += x[i] * y[i];
                xx += x[i] * x[i];
                yy += y[i] * y[i];
            }

            var norm = System.Math.Sqrt(xx) * System.Math.Sqrt(yy);
            return norm == 0 ? 0 : dot / norm;
        }

        public double Distance(double[] x, double[] y) => 1 - Similarity(x, y);
    }

    public class PearsonCorrelation
    {
        /// <summary>
        /// Pearson's correlation coefficient of the paired values.
        /// </summary>
        public double Similarity(double[] x, double[] y)
        {
            if (x.Length != y.Length)
            {
                throw new DimensionMismatchException("y");
            }

            return MathNet.Numerics.Statistics.Correlation.Pearson(x, y);
        }
    }
}

namespace Accord.Math.Optimization.Losses
{
    /// <summary>
    /// Logistic loss of scores against expected labels of +1 or -1: the sum of
    /// log(1 + exp(-y * x)) over the pairs.
    /// </summary>
    public class LogisticLoss
    {
        private readonly double[] _expected;

        public LogisticLoss(double[] expected)
        {
            _expected = expected;
        }

        public double Loss(double[] actual)
        {
            if (actual.Length != _expected.Length)
            {
                throw new DimensionMismatchException("actual");
            }

            double sum = 0;
            for (int i = 0; i < actual.Length; i++)
            {
                var z = -_expected[i] * actual[i];
                // log(1 + e^z) written so a large z cannot overflow.
                sum += z > 0 ? z + System.Math.Log(1 + System.Math.Exp(-z)) : System.Math.Log(1 + System.Math.Exp(z));
            }

            return sum;
        }
    }
}
