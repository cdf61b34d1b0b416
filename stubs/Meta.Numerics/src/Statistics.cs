// Stands in for Meta.Numerics (Sample, Student's t-test, NonconvergenceException); the library is
// not served here. Only the members the tree calls; MathNet.Numerics gives the t distribution.
namespace Meta.Numerics
{
    using System;

    /// <summary>
    /// Thrown when an iterative computation does not converge.
    /// </summary>
    [Serializable]
    public class NonconvergenceException : Exception
    {
        public NonconvergenceException()
        {
        }

        public NonconvergenceException(string message) : base(message)
        {
        }
    }
}

namespace Meta.Numerics.Statistics.Distributions
{
    /// <summary>
    /// Student's t distribution with the given degrees of freedom.
    /// </summary>
    public class StudentDistribution
    {
        private readonly double _degreesOfFreedom;

        public StudentDistribution(double degreesOfFreedom)
        {
            _degreesOfFreedom = degreesOfFreedom;
        }

        /// <summary>
        /// P(T &lt; t).
        /// </summary>
        public double LeftProbability(double t) => MathNet.Numerics.Distributions.StudentT.CDF(0, 1, _degreesOfFreedom, t);

        /// <summary>
        /// P(T &gt; t), by symmetry P(T &lt; -t), which keeps precision far in the tail.
        /// </summary>
        public double RightProbability(double t) => LeftProbability(-t);
    }
}

namespace Meta.Numerics.Statistics
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Meta.Numerics.Statistics.Distributions;

    /// <summary>
    /// The result of a test: the statistic and the tail probabilities of its null distribution.
    /// </summary>
    public class TestResult
    {
        private readonly StudentDistribution _distribution;

        public TestResult(double statistic, StudentDistribution distribution)
        {
            Statistic = statistic;
            _distribution = distribution;
        }

        public double Statistic { get; }

        public double LeftProbability => _distribution.LeftProbability(Statistic);

        public double RightProbability => _distribution.RightProbability(Statistic);
    }

    /// <summary>
    /// A set of measured values; enumerates them in the order given.
    /// </summary>
    public class Sample : IEnumerable<double>
    {
        private readonly List<double> _values;

        public Sample(IEnumerable<double> values)
        {
            _values = values.ToList();
        }

        public int Count => _values.Count;

        public IEnumerator<double> GetEnumerator() => _values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private double Mean => _values.Average();

        /// <summary>
        /// The unbiased variance estimate (divides by n - 1).
        /// </summary>
        private double Variance
        {
            get
            {
                var m = Mean;
                return _values.Sum(v => (v - m) * (v - m)) / (_values.Count - 1);
            }
        }

        /// <summary>
        /// Student's two-sample t-test with pooled variance: t = (m1 - m2) / (sp sqrt(1/n1 + 1/n2)),
        /// n1 + n2 - 2 degrees of freedom. Needs two values in each sample.
        /// </summary>
        public static TestResult StudentTTest(Sample a, Sample b)
        {
            if (a.Count < 2 || b.Count < 2)
            {
                throw new InvalidOperationException("Each sample needs at least two values.");
            }

            int dof = a.Count + b.Count - 2;
            var pooled = ((a.Count - 1) * a.Variance + (b.Count - 1) * b.Variance) / dof;
            var t = (a.Mean - b.Mean) / Math.Sqrt(pooled * (1.0 / a.Count + 1.0 / b.Count));
            return new TestResult(t, new StudentDistribution(dof));
        }
    }
}
