// Stands in for Accord.NET's Accord.Statistics (Measures, Links, Distributions, Testing, Analysis);
// the library is not served here. Only the members the tree calls; MathNet.Numerics does the
// special functions and the decomposition.
namespace Accord.Statistics
{
    using System.Linq;

    public static class Measures
    {
        public static double Mean(double[] values) => values.Average();

        /// <summary>
        /// The sample variance (divided by n - 1) of each column of the rows.
        /// </summary>
        public static double[] Variance(this double[][] rows)
        {
            var columns = rows.Length == 0 ? 0 : rows[0].Length;
            return Enumerable.Range(0, columns)
                .Select(j => MathNet.Numerics.Statistics.Statistics.Variance(rows.Select(r => r[j])))
                .ToArray();
        }
    }
}

namespace Accord.Statistics.Links
{
    /// <summary>
    /// The log link: Function(x) = log(x).
    /// </summary>
    public class LogLinkFunction
    {
        public double Function(double x) => System.Math.Log(x);
    }
}

namespace Accord.Statistics.Distributions
{
    public interface IUnivariateDistribution
    {
        double Mean { get; }

        /// <summary>
        /// The cumulative distribution function, P(X &lt;= x).
        /// </summary>
        double DistributionFunction(double x);
    }
}

namespace Accord.Statistics.Distributions.Univariate
{
    using System;
    using System.Linq;

    /// <summary>
    /// The distribution that puts equal weight on each sample value.
    /// </summary>
    public class EmpiricalDistribution : IUnivariateDistribution
    {
        private readonly double[] _sorted;

        public EmpiricalDistribution(double[] samples)
        {
            if (samples == null || samples.Length == 0)
            {
                throw new ArgumentException("At least one sample is needed.", nameof(samples));
            }

            _sorted = samples.OrderBy(x => x).ToArray();
            Mean = _sorted.Average();
        }

        public double Mean { get; }

        public double DistributionFunction(double x)
        {
            // Number of samples <= x, by binary search for the first sample above x.
            int lo = 0, hi = _sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_sorted[mid] <= x)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return (double)lo / _sorted.Length;
        }
    }
}

namespace Accord.Statistics.Testing
{
    using System;
    using System.Linq;
    using Accord.Statistics.Distributions.Univariate;
    using MathNet.Numerics;

    /// <summary>
    /// Pearson's chi-square goodness-of-fit test: sum of (observed - expected)^2 / expected,
    /// against a chi-square distribution with the given degrees of freedom.
    /// </summary>
    public class ChiSquareTest
    {
        public ChiSquareTest(double[] expected, double[] observed, int degreesOfFreedom)
        {
            if (expected.Length != observed.Length)
            {
                throw new DimensionMismatchException(nameof(observed));
            }

            if (degreesOfFreedom < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(degreesOfFreedom));
            }

            double sum = 0;
            for (int i = 0; i < expected.Length; i++)
            {
                var d = observed[i] - expected[i];
                sum += d * d / expected[i];
            }

            PValue = SpecialFunctions.GammaUpperRegularized(degreesOfFreedom / 2.0, sum / 2.0);
        }

        public double PValue { get; }
    }

    /// <summary>
    /// Two-sided two-sample Kolmogorov-Smirnov test. The statistic is the largest gap between the
    /// two empirical distribution functions; the p-value is exact (lattice-path count) for small
    /// samples and from the limiting Kolmogorov distribution for large ones.
    /// </summary>
    public class TwoSampleKolmogorovSmirnovTest
    {
        public TwoSampleKolmogorovSmirnovTest(double[] sample1, double[] sample2)
        {
            var f1 = new EmpiricalDistribution(sample1);
            var f2 = new EmpiricalDistribution(sample2);
            Statistic = sample1.Concat(sample2).Max(x => Math.Abs(f1.DistributionFunction(x) - f2.DistributionFunction(x)));
            PValue = (double)sample1.Length * sample2.Length <= 10000
                ? ExactPValue(sample1.Length, sample2.Length, Statistic)
                : AsymptoticPValue(sample1.Length, sample2.Length, Statistic);
        }

        public double Statistic { get; }

        public double PValue { get; }

        /// <summary>
        /// P(D >= d): one minus the share of the C(n+m, n) step paths from (0,0) to (n,m) that keep
        /// |i/n - j/m| below d at every point.
        /// </summary>
        private static double ExactPValue(int n, int m, double d)
        {
            // A path point is outside when its gap reaches d; the small slack keeps a gap equal
            // to d (up to rounding) outside.
            var limit = d - 1e-9;
            // u[j] is the share of paths reaching (i, j) inside the band, divided by C(i+j, j), kept
            // as a probability to avoid huge counts.
            var u = new double[m + 1];
            for (int j = 0; j <= m; j++)
            {
                u[j] = Math.Abs(-(double)j / m) < limit ? 1 : 0;
                if (j > 0 && u[j - 1] == 0)
                {
                    u[j] = 0;
                }
            }

            for (int i = 1; i <= n; i++)
            {
                u[0] = u[0] != 0 && (double)i / n < limit ? 1 : 0;
                for (int j = 1; j <= m; j++)
                {
                    if (Math.Abs((double)i / n - (double)j / m) >= limit)
                    {
                        u[j] = 0;
                    }
                    else
                    {
                        // paths(i, j) = paths(i-1, j) + paths(i, j-1); in units of C(i+j, j),
                        // C(i-1+j, j) = C(i+j, j) * i / (i+j) and C(i+j-1, j-1) = C(i+j, j) * j / (i+j).
                        u[j] = (u[j] * i + u[j - 1] * j) / (i + j);
                    }
                }
            }

            return Math.Min(1, Math.Max(0, 1 - u[m]));
        }

        private static double AsymptoticPValue(int n, int m, double d)
        {
            var lambda = Math.Sqrt((double)n * m / (n + m)) * d;
            if (lambda < 1e-3)
            {
                return 1;
            }

            // Q(lambda) = 2 * sum_{k>=1} (-1)^(k-1) exp(-2 k^2 lambda^2)
            double sum = 0;
            for (int k = 1; k <= 100; k++)
            {
                var term = Math.Exp(-2.0 * k * k * lambda * lambda);
                sum += (k % 2 == 1 ? term : -term);
                if (term < 1e-16)
                {
                    break;
                }
            }

            return Math.Min(1, Math.Max(0, 2 * sum));
        }
    }
}

namespace Accord.Statistics.Analysis
{
    using System;
    using System.Linq;
    using MathNet.Numerics.LinearAlgebra;

    public enum PrincipalComponentMethod
    {
        /// <summary>
        /// Columns are centred on their means before the decomposition.
        /// </summary>
        Center
    }

    /// <summary>
    /// Principal component analysis by singular value decomposition of the centred data. Transform
    /// projects a row onto the components, largest variance first; with whitening each projection
    /// is divided by the standard deviation along its component.
    /// </summary>
    public class PrincipalComponentAnalysis
    {
        private readonly bool _whiten;
        private double[] _means;
        private Matrix<double> _components;
        private double[] _scale;

        public PrincipalComponentAnalysis(PrincipalComponentMethod method = PrincipalComponentMethod.Center, bool whiten = false)
        {
            _whiten = whiten;
        }

        public PrincipalComponentAnalysis Learn(double[][] x)
        {
            if (x.Length < 2)
            {
                throw new ArgumentException("At least two rows are needed.", nameof(x));
            }

            var data = Matrix<double>.Build.DenseOfRowArrays(x);
            _means = Enumerable.Range(0, data.ColumnCount).Select(c => data.Column(c).Average()).ToArray();
            var centred = data.MapIndexed((r, c, v) => v - _means[c]);
            var svd = centred.Svd(true);
            // Right singular vectors are the components; the variance along each is s^2 / (n - 1).
            _components = svd.VT.Transpose();
            var s = svd.S.ToArray();
            _scale = Enumerable.Range(0, _components.ColumnCount)
                .Select(i => i < s.Length ? s[i] * s[i] / (x.Length - 1) : 0)
                .Select(e => _whiten && e > 0 ? 1 / Math.Sqrt(e) : 1)
                .ToArray();
            return this;
        }

        public double[] Transform(double[] x)
        {
            if (_components == null)
            {
                throw new InvalidOperationException("The analysis has not been learned.");
            }

            var centred = Vector<double>.Build.DenseOfEnumerable(x.Select((v, i) => v - _means[i]));
            var projected = _components.TransposeThisAndMultiply(centred).ToArray();
            for (int i = 0; i < projected.Length; i++)
            {
                projected[i] *= _scale[i];
            }

            return projected;
        }
    }
}
