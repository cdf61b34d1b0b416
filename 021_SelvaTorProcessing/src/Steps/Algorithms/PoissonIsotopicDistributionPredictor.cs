using System;
using System.Collections.Generic;
using SelvaTor.Core.Domain;

namespace SelvaTor.Processing.Steps.Algorithms
{
    /// <summary>
    /// An algorithm to predict the isotopic distribution given an m/z and charge.
    /// </summary>
    /// <remarks>
    /// No formula is needed: the number of heavy isotopes of a peptide-like (averagine) molecule
    /// follows a Poisson distribution whose mean grows with its mass.
    /// </remarks>
    public class PoissonIsotopicDistributionPredictor : IIsotopicFeaturePredictor
    {
        /// <summary>
        /// Mean number of heavy isotopes per dalton of averagine.
        /// </summary>
        private const double HeavyIsotopesPerDalton = 0.000594;

        /// <summary>
        /// Intensities are relative to the tallest peak at 100. After the tallest peak the profile
        /// stops at the first peak under intensityCutoff × 100 (a fraction, like the averagine
        /// predictor), but never before minPeaks peaks exist. Peaks are one average isotope
        /// distance over the charge apart, starting at mz.
        /// </summary>
        public IsotopicProfile GetIsotopicDistribution(double mz, int charge, double intensityCutoff, int minPeaks = 2)
        {
            var z = Math.Max(1, Math.Abs(charge));
            var mass = charge == 0 ? mz : (mz - Element.ProtonMass) * z;
            var mean = Math.Max(0, mass * HeavyIsotopesPerDalton);
            var mode = (int)Math.Floor(mean);

            // Relative heights are built outward from the mode, P(k) / P(mode), so large masses do
            // not underflow.
            var relative = new List<double> { 1 };
            for (var k = mode; k > 0; k--)
                relative.Insert(0, relative[0] * k / mean);

            var peaks = new List<MSPeak>();
            for (var k = 0; ; k++)
            {
                if (k > mode)
                    relative.Add(relative[k - 1] * mean / k);
                var intensity = 100 * relative[k];
                if (k > mode && (intensity < intensityCutoff * 100 || intensity <= 0) && peaks.Count >= minPeaks)
                    break;
                peaks.Add(new MSPeak(mz + k * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z, intensity, 0, 0, 0));
            }

            return new IsotopicProfile(mz, charge, peaks);
        }
    }
}
