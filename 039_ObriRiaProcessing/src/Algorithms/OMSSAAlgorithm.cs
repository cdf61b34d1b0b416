namespace ObriRia.Processing.Algorithms
{
    using System;
    using System.Numerics;

    using SelvaTor.Core.Utility;

    /// <summary>
    /// Defines the <see cref="OMSSAAlgorithm" />.
    /// </summary>
    public static class OMSSAAlgorithm
    {
        /// <summary>
        /// Defines the DefaultRelativeIntensityCutoff.
        /// </summary>
        public const double DefaultRelativeIntensityCutoff = 0.025;

        /// <summary>
        /// Gets the DefaultEScoreThreshold.
        /// </summary>
        public static double DefaultEScoreThreshold
        {
            get { return 0.1; }
        }

        /// <summary>
        /// Gets the DefaultTopNPeaks.
        /// </summary>
        public static int DefaultTopNPeaks
        {
            get { return 3; }
        }

        /// <summary>
        /// Gets the DefaultPercentIntensityCutoff.
        /// </summary>
        public static double DefaultPercentIntensityCutoff { get { return 2.5; } }

        /// <summary>
        /// The EScore.
        /// </summary>
        /// <param name="majorPeakFiltering">The MajorPeakFiltering<see cref="bool"/>.</param>
        /// <param name="N">The N<see cref="int"/>.</param>
        /// <param name="y">The y<see cref="int"/>.</param>
        /// <param name="h">The h<see cref="int"/>.</param>
        /// <param name="n">The n<see cref="int"/>.</param>
        /// <param name="v">The v<see cref="int"/>.</param>
        /// <param name="t">The t<see cref="double"/>.</param>
        /// <param name="m">The m<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        public static double EScore(bool majorPeakFiltering, int N, int y, int h, int n, int v, double t, double m)
        {
            // q is the share n/v, so n = 3 with v = 12 gives q = 0.25. A v of 0 gives NaN or
            // infinity instead of an exception.
            return EScoreWithPrecalcq(majorPeakFiltering, N, y, h, v, n / (double)v, t, m);
        }

        public static double EScoreWithPrecalcq(bool majorPeakFiltering, int N, int y, int h, int v, double q, double t, double m)
        {
            double avgPeaksInBin;

            // With no matched peaks the score is the worst possible value, N.
            if (y == 0)
            {
                return N;
            }

            // Mean number of peaks expected to match by chance; t = 0.5, h = 2, v = 10, m = 1000
            // gives 2*0.5*2*10/1000 = 0.02.
            avgPeaksInBin = CalculateMu(t, h, v, m);
            var Q = CalculateQ(q, avgPeaksInBin);

            var evalue = 0.0M;
            // Sums the probability of each count below y, so evalue is the chance of matching
            // fewer than y peaks by chance.
            for (int i = 0; i < y; i++)
            {
                if (majorPeakFiltering)
                {
                    var ppi = CalculatePPrime(Q, q, i, avgPeaksInBin);
                    // NaN and infinite terms are skipped so one bad term cannot poison the decimal
                    // sum, and the cast to decimal cannot throw.
                    if (!double.IsNaN(ppi) && !double.IsInfinity(ppi))
                    {
                        evalue += (decimal)ppi;
                    }
                }
                else
                {
                    var p = CalculateP(i, avgPeaksInBin);
                    if (!double.IsNaN(p) && !double.IsInfinity(p))
                    {
                        evalue += (decimal)p;
                    }
                }
            }

            // When the sum rounds to 1, the 1 - P^N form below cancels to 0. The score is then
            // rebuilt from the last term as N squared times that term, capped at N.
            if (1 - evalue < 1e-9M)
            {
                var p = majorPeakFiltering ? 1 - new BigRational(CalculatePPrime(Q, q, y - 1, avgPeaksInBin)) : 1 - new BigRational(CalculateP(y - 1, avgPeaksInBin));
                var evalu = (double)((BigRational)Math.Pow(N, 2) * (1 - p));
                if (evalu > N)
                {
                    evalu = N;
                }

                return evalu;
            }

            // N * (1 - P^N); for example P = 0.9 and N = 2 give 2 * (1 - 0.81) = 0.38. Results at
            // or below 0 return 0.
            var result = (double)((BigRational)N * (1 - (BigRational)Math.Pow((double)evalue, N)));
            if (result > 0)
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// The CalculateMu.
        /// </summary>
        /// <param name="t">The t<see cref="double"/>.</param>
        /// <param name="h">The h<see cref="int"/>.</param>
        /// <param name="v">The v<see cref="int"/>.</param>
        /// <param name="m">The m<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        public static double CalculateMu(double t, int h, int v, double m)
        {
            return 2D * t * h * v / m;
        }

        /// <summary>
        /// The CalculateP.
        /// </summary>
        /// <param name="x">The x<see cref="int"/>.</param>
        /// <param name="u">The u<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        public static double CalculateP(int x, double u)
        {
            return MathUtility.PoissonProbability(u, x);
        }

        /// <summary>
        /// The CalculateQ.
        /// </summary>
        /// <param name="q">The q<see cref="double"/>.</param>
        /// <param name="u">The u<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        public static double CalculateQ(double q, double u)
        {
            var Q = 0D;

            // The count-zero term is added only when q is 0; otherwise the loop starts at 1, since
            // a count of 0 contributes 1 - (1-q)^0 = 0.
            if (q == 0.0)
            {
                Q = CalculateP(0, u);
            }

            var i = 1;
            while (true)
            {
                // The loop stops at the first term at or below 1e-25. If that term is already the
                // first one, at i = 1, Q keeps only the seed value.
                var value = (1.0 - Math.Pow(1.0 - q, i)) * CalculateP(i, u);

                if (value <= 1E-25)
                {
                    break;
                }

                Q += value;
                i++;
            }

            return Q;
        }

        /// <summary>
        /// The CalculatePPrime.
        /// </summary>
        /// <param name="Q">The Q<see cref="double"/>.</param>
        /// <param name="q">The q<see cref="double"/>.</param>
        /// <param name="x">The x<see cref="int"/>.</param>
        /// <param name="u">The u<see cref="double"/>.</param>
        /// <returns>The <see cref="double"/>.</returns>
        public static double CalculatePPrime(double Q, double q, int x, double u)
        {
            // Poisson term weighted by 1 - (1-q)^x and normalised by Q. A Q of 0 gives an infinite
            // or NaN result, which EScore then skips.
            return 1.0 / Q * (1 - Math.Pow(1.0 - q, x)) * (CalculateP(x, u));
        }
    }
}
