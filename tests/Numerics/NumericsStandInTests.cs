using System.Linq;
using System.Numerics;
using Accord.MachineLearning;
using Accord.Statistics.Models.Regression.Linear;
using Accord.Statistics.Testing;
using Meta.Numerics.Statistics;
using Xunit;

namespace SelvaTor.Tests.Numerics
{
    public class NumericsStandInTests
    {
        [Fact]
        public void LeastSquaresFitsKnownPoints()
        {
            // (1,1), (2,3), (3,2): means 2 and 2, Sxy = 1, Sxx = 2, so slope 0.5 and intercept 1;
            // residuals -0.5, 1, -0.5 give SSres 1.5 against SStot 2, so R^2 = 0.25.
            double[] x = { 1, 2, 3 }, y = { 1, 3, 2 };
            var fit = new OrdinaryLeastSquares().Learn(x, y);
            Assert.Equal(0.5, fit.Slope, 12);
            Assert.Equal(1.0, fit.Intercept, 12);
            Assert.Equal(0.25, fit.CoefficientOfDetermination(x, y), 12);

            // Through the origin: slope = sum(xy) / sum(x^2) = 13 / 14.
            var origin = new OrdinaryLeastSquares { UseIntercept = false }.Learn(x, y);
            Assert.Equal(13.0 / 14.0, origin.Slope, 12);
            Assert.Equal(0.0, origin.Intercept);
        }

        [Fact]
        public void StudentTTestMatchesHandValue()
        {
            // Means 2 and 5, both variances 1: t = -3 / sqrt(2/3) = -3.674235 with 4 degrees of
            // freedom; two-sided p = 0.021312 from the closed-form t(4) distribution.
            var r = Sample.StudentTTest(new Sample(new double[] { 1, 2, 3 }), new Sample(new double[] { 4, 5, 6 }));
            Assert.Equal(-3.674235, r.Statistic, 6);
            Assert.Equal(0.021312, 2 * r.LeftProbability, 6);
            Assert.Equal(r.LeftProbability, 1 - r.RightProbability, 12);
        }

        [Fact]
        public void KolmogorovSmirnovCountsPaths()
        {
            // Disjoint samples: D = 1, reached only by the 2 of C(6,3) = 20 orderings that keep
            // the samples apart, so p = 0.1.
            var apart = new TwoSampleKolmogorovSmirnovTest(new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 });
            Assert.Equal(1.0, apart.Statistic, 12);
            Assert.Equal(0.1, apart.PValue, 12);

            // {1,2,4} against {3,5,6}: D = 2/3; the 8 of 20 orderings that never lead by two stay
            // below it, so p = 12/20.
            var mixed = new TwoSampleKolmogorovSmirnovTest(new double[] { 1, 2, 4 }, new double[] { 3, 5, 6 });
            Assert.Equal(2.0 / 3.0, mixed.Statistic, 12);
            Assert.Equal(0.6, mixed.PValue, 12);
        }

    }
}
