/*
 * Small statistics helpers, several of them thin wrappers over MathNet.Numerics. Welch's t-test
 * takes each sample's sample standard deviation from GetStandardDeviation and its p-value from the
 * Student t distribution. Its figures are stored in TTestResult, whose members are marked for
 * data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;

namespace SelvaTor.Core.Utility
{
    public static class MathUtility
    {
        public static double GetAverage(this IEnumerable<double> values)
        {
            var list = values.ToList();
            // An empty sequence gives NaN here instead of the exception that LINQ Average throws.
            return list.Count == 0 ? double.NaN : list.Average();
        }

        /// <summary>
        /// Sample standard deviation (n - 1); NaN for fewer than two values.
        /// </summary>
        public static double GetStandardDeviation(this IEnumerable<double> values)
        {
            var list = values.ToList();
            if (list.Count < 2) return double.NaN;
            var mean = list.Average();
            // Divides by n - 1, so {1, 2, 3} gives sqrt(2 / 2) = 1.
            return Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
        }

        public static double BinomialCoefficient(int n, int k)
        {
            return SpecialFunctions.Binomial(n, k);
        }

        /// <summary>
        /// P(X = x) for a Poisson variable with mean <paramref name="mean"/>.
        /// </summary>
        public static double PoissonProbability(double mean, int x)
        {
            return Poisson.PMF(mean, x);
        }

        /// <summary>
        /// Pearson's statistic: the sum of (observed - expected)² / expected over the pairs whose
        /// expected value is not 0.
        /// </summary>
        public static double ChiSquared(IList<double> observed, IList<double> expected)
        {
            double sum = 0;
            // Only the pairs up to the shorter list's length are counted, and any extra items are
            // ignored.
            for (var i = 0; i < Math.Min(observed.Count, expected.Count); i++)
            {
                // A zero expected value would divide by zero, so that pair adds nothing to the
                // sum.
                if (expected[i] == 0) continue;
                var d = observed[i] - expected[i];
                sum += d * d / expected[i];
            }

            return sum;
        }

        /// <summary>
        /// The upper tail probability of the chi-squared distribution.
        /// </summary>
        public static double ChiSquarePval(double chiSquared, int degreesOfFreedom)
        {
            // The CDF gives the chance of a value at or below the statistic, so subtracting it
            // from 1 leaves the upper tail.
            return 1 - ChiSquared(degreesOfFreedom).CumulativeDistribution(chiSquared);
        }

        /// <summary>
        /// Takes an int, which sets it apart from the public two-list ChiSquared, and builds the
        /// MathNet distribution of that name.
        /// </summary>
        private static ChiSquared ChiSquared(int degreesOfFreedom)
        {
            return new ChiSquared(degreesOfFreedom);
        }

        public static double SumSquareDiff(IList<double> a, IList<double> b)
        {
            double sum = 0;
            // Like ChiSquared, this stops at the shorter list.
            for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
                sum += (a[i] - b[i]) * (a[i] - b[i]);
            return sum;
        }

        /// <summary>
        /// Welch's two-sided t-test (unequal variances, Welch–Satterthwaite degrees of freedom).
        /// </summary>
        public static TTestResult TTestWelchs(double[] x, double[] y)
        {
            // LINQ Average throws on an empty array, so each sample needs at least one value.
            double mean1 = x.Average(), mean2 = y.Average();
            double sd1 = GetStandardDeviation(x), sd2 = GetStandardDeviation(y);
            // Squared standard errors of the two means.
            double v1 = sd1 * sd1 / x.Length, v2 = sd2 * sd2 / y.Length;
            var t = (mean1 - mean2) / Math.Sqrt(v1 + v2);
            // Example: x = {1, 2, 3} and y = {2, 4, 6} give v1 = 1/3 and v2 = 4/3, so t is about
            // -1.55 and df = (25/9) / (17/18), about 2.94.
            var df = (v1 + v2) * (v1 + v2) / (v1 * v1 / (x.Length - 1) + v2 * v2 / (y.Length - 1));
            // Doubles the upper tail at |t| for a two-sided p. A sample with fewer than two values
            // has NaN deviation, which makes p NaN.
            var p = double.IsNaN(t) || double.IsNaN(df) ? double.NaN : 2 * (1 - StudentT.CDF(0, 1, df, Math.Abs(t)));
            return new TTestResult(mean1, mean2, sd1, sd2, t, p, df, x.Length, y.Length);
        }
    }

    /// <summary>
    /// Outcome of a two-sample t-test.
    /// </summary>
    [DataContract]
    public class TTestResult
    {
        public TTestResult()
        {
        }

        public TTestResult(double mean1, double mean2, double standardDeviation1, double standardDeviation2, double t, double p, double df, int n1, int n2)
        {
            Mean1 = mean1;
            Mean2 = mean2;
            StandardDeviation1 = standardDeviation1;
            StandardDeviation2 = standardDeviation2;
            T = t;
            P = p;
            DF = df;
            N1 = n1;
            N2 = n2;
        }

        /// <summary>
        /// Order fixes the sequence of members in the serialized form.
        /// </summary>
        [DataMember(Order = 0)] public double Mean1 { get; set; }
        [DataMember(Order = 1)] public double Mean2 { get; set; }
        [DataMember(Order = 2)] public double StandardDeviation1 { get; set; }
        [DataMember(Order = 3)] public double StandardDeviation2 { get; set; }
        [DataMember(Order = 4)] public double T { get; set; }
        [DataMember(Order = 5)] public double P { get; set; }
        [DataMember(Order = 6)] public double DF { get; set; }
        [DataMember(Order = 7)] public int N1 { get; set; }
        [DataMember(Order = 8)] public int N2 { get; set; }

        /// <summary>
        /// Mean 1 minus mean 2.
        /// </summary>
        public double Difference => Mean1 - Mean2;

        /// <summary>
        /// A plain average of the two deviations, with no weighting by sample size.
        /// </summary>
        public double MeanStandardDeviation => (StandardDeviation1 + StandardDeviation2) / 2d;
    }
}
